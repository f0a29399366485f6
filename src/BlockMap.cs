/*
 * Keeps a row-major grid of movement flags over the level, indexed z * sizeX + x, with the grid
 * centred on the world origin, and answers walkability questions on it for circular unit
 * footprints. The constructor or UpdateMap fills cells from terrain surface info, and
 * Mark/UnmarkBlockmap OR or clear flags in disc-shaped footprints. IsBlockRestricted is the core
 * test, and IsBLockFree, Linecast, LinecastCached, ProjectPosition and OverlapBlocks convert world
 * positions to cells and build on it. GenerateAreaMap splits free cells into numbered areas
 * separated by portals and bridges and links them for coarse routing. InitRuntime must run before
 * LinecastCached, and PrepareNewPath clears its per-cell cache.
 */
using Kite;
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class BlockMap
{
	/// <summary>
	/// Bit flags that combine per cell. LandingCraft takes the top bit of the 16-bit underlying
	/// type, so another flag cannot be added without widening it.
	/// </summary>
	[Flags]
	public enum EBlockFlag : ushort
	{
		None				= 0,
		RestrictInfantry	= 1 << 0,
		RestrictLightVehicle	= 1 << 1,
		RestrictHeavyVehicle	= 1 << 2,
		DeepWater			= 1 << 3,
		MapEdge				= 1 << 4,
		Dynamic				= 1 << 5,
		Ice					= 1 << 6,
		Land				= 1 << 7,
		ShallowWater		= 1 << 8,
		Coast				= 1 << 9,
		Ambush				= 1 << 10,
		Paved				= 1 << 11,
		Attackers			= 1 << 12,
		CP					= 1 << 13,
		HardCluster			= 1 << 14,
		LandingCraft		= 1 << 15,
		/// <summary>
		/// The composites are tested as masks: IsBlockRestricted treats a cell as blocked if it has
		/// any bit of the mask, while GenerateAreaMap treats a cell as unreachable only when it has
		/// every RestrictAll bit.
		/// </summary>
		RestrictVehicle		= RestrictLightVehicle | RestrictHeavyVehicle,
		RestrictAll			= RestrictInfantry | RestrictVehicle,
	}

	/// <summary>
	/// Number of cells along x. Each row of map holds sizeX entries.
	/// </summary>
	[UnityEngine.HideInInspector]	public int				sizeX;
	[UnityEngine.HideInInspector]	public int				sizeZ;
	/// <summary>
	/// sizeX * sizeZ. It is internal, so Unity does not serialize it, and InitRuntime recomputes it
	/// on a loaded map.
	/// </summary>
	internal int mapSize;
	/// <summary>
	/// World units per cell. Dividing a world offset by it gives a cell coordinate.
	/// </summary>
	[UnityEngine.HideInInspector]	public float			toWorldScale;
	/// <summary>
	/// World x of the grid's left edge, -0.5 * sizeX * toWorldScale, which puts the grid centre at
	/// world x = 0.
	/// </summary>
	[UnityEngine.HideInInspector]	public float			toWorldBiasX;
	[UnityEngine.HideInInspector]	public float			toWorldBiasZ;
	/// <summary>
	/// One flag set per cell at z * sizeX + x.
	/// </summary>
	[UnityEngine.HideInInspector]	public EBlockFlag[]		map;
	/// <summary>
	/// Set only by Clone. Only clones accept the bounds-based UpdateMap.
	/// </summary>
	private bool clone;
	/// <summary>
	/// Per-cell path state, allocated by InitRuntime. LinecastCached also stores its
	/// Blocked/Walkable results here.
	/// </summary>
	internal Path.VisitedNode[] visitedNodes;
	/// <summary>
	/// Area index per cell. 0 means no area, and other values index into areas. Stays null if
	/// GenerateAreaMap finds no portal source.
	/// </summary>
	internal byte[] areaMap;
	/// <summary>
	/// Slot 0 holds null, so an area's index equals its list position.
	/// </summary>
	internal List<BlockMapArea> areas;


	private List<DebugBlock> debugBlocks = new List<DebugBlock>();
    /// <summary>
    /// Step length in world units between the samples ProjectPosition tests.
    /// </summary>
    private const float projectionResolution = 0.5f;

	/// <summary>
	/// Example: _sizeX = 2048 with gridSize = 2 gives sizeX = 1024 and toWorldBiasX = -1024, so
	/// world x = -1024 falls in cell 0 and x = 0 falls in cell 512. The whole grid is sampled at
	/// once.
	/// </summary>
	internal BlockMap(float _sizeX, float _sizeZ, float gridSize, bool runtime)
	{

		toWorldScale	= gridSize;
		sizeX = Mathf.RoundToInt(_sizeX / gridSize);
		sizeZ = Mathf.RoundToInt(_sizeZ / gridSize);
		toWorldBiasX	= -0.5f * sizeX * gridSize;
		toWorldBiasZ	= -0.5f * sizeZ * gridSize;
		mapSize = sizeX * sizeZ;
		map = new EBlockFlag[mapSize];

		UpdateMap(0, 0, sizeX, sizeZ, runtime);
	}

	private BlockMap()
	{
	}

	/// <summary>
	/// Copies only the flag grid and its world transform. areaMap, areas, mapSize and visitedNodes
	/// stay unset, so InitRuntime must run on the clone before any cached linecast. Setting clone
	/// enables runtime UpdateMap on the copy.
	/// </summary>
	public BlockMap Clone()
	{
		BlockMap bm = new BlockMap();
		bm.clone		= true;
		bm.sizeX		= sizeX;
		bm.sizeZ		= sizeZ;
		bm.toWorldScale	= toWorldScale;
		bm.toWorldBiasX	= toWorldBiasX;
		bm.toWorldBiasZ	= toWorldBiasZ;
		bm.map = new EBlockFlag[map.Length];
		map.CopyTo(bm.map, 0);
		return bm;
	}

	private struct AreaLocation
	{
		internal int x;
		internal int z;
	}

	/// <summary>
	/// Builds areaMap and areas in a fixed order: portal components, portal props and bridge chains
	/// each stamp their own area first, then the remaining passable cells are flood-filled into
	/// areas. After that, portal connections are checked and portals are linked across the plain
	/// areas between them. If no portal source exists, it returns and leaves areaMap and areas
	/// unset.
	/// </summary>
	internal void GenerateAreaMap()
	{
		Portal[] portals = UnityEngine.Object.FindObjectsOfType<Portal>();
		GameObject[] bridges = GameObject.FindGameObjectsWithTag("Bridge");
		// Any one of three sources counts: an active Portal component, a Bridge-tagged object with
		// BridgeFeedback, or a prop flagged as a portal with prototype, dynamics and model set.
		bool hasPortals = false;
		if (portals != null && portals.Length > 0)
		{
			hasPortals = true;
		}

		if (!hasPortals)
		{
			for (int i = 0, max = bridges.Length; i < max; i++)
			{
				GameObject bridgeObject = bridges[i];
				BridgeFeedback bridgeFeedback = bridgeObject ? bridgeObject.GetComponent<BridgeFeedback>() : null;
				if (bridgeFeedback)
				{
					hasPortals = true;
					break;
				}
			}
		}

		if (!hasPortals)
		{
			for (int i = 0, max = MonoBehaviourSingletonEditMode<TerrainManager>.Instance.surfaceMap.propMap.props.Count; i < max; i++)
			{
				PropObject propObject = MonoBehaviourSingletonEditMode<TerrainManager>.Instance.surfaceMap.propMap.props[i];
				if (propObject.portal && propObject.prototype != null && propObject.dynamics != null && propObject.modelObject)
				{
					hasPortals = true;
					break;
				}
			}
		}

		if (!hasPortals)
			return;

		areas = new List<BlockMapArea>();
		// Reserves index 0 so that a cell value of 0 in areaMap can mean unassigned.
		areas.Add(null);
		areaMap = new byte[mapSize];

		for (int i = 0, max = portals.Length; i < max; i++)
		{
			Portal portal = portals[i];
			if (!portal.gameObject.activeInHierarchy)
			{
				continue;
			}

			ServerPortal serverPortal = new ServerPortal
			{
				movementRestriction = portal.movementRestriction,
				name = portal.name,
				source = portal.gameObject,
			};

			// The portal's meshes are hidden. Only its transform is used from here on.
			foreach (Renderer renderer in portal.GetComponentsInChildren<Renderer>())
			{
				renderer.enabled = false;
			}

			BlockMapArea area = new BlockMapArea();
			area.portal = serverPortal;
			area.center = portal.transform.position;
			// Portal areas take the next index before any flood-filled area, so all portal areas
			// sit at the front of the list. The loop at 282 relies on that.
			area.index = (byte)areas.Count;
			areas.Add(area);

			// Corners of the portal's local square from -5 to 5 on x and z, taken to world space
			// to get a cell bounding box for a rotated portal.
			Vec2 upLeft = portal.transform.TransformPoint(5, 0, 5);
			Vec2 upRight = portal.transform.TransformPoint(5, 0, -5);
			Vec2 downLeft = portal.transform.TransformPoint(-5, 0, 5);
			Vec2 downRight = portal.transform.TransformPoint(-5, 0, -5);

			// Cell coordinate = floor((world - bias) / scale), clamped into the grid. The max
			// bounds are inclusive, matching the <= loops below.
			int minx = Mathf.Clamp(Mathf.FloorToInt((Mathf.Min(new float[4] { upLeft.x, upRight.x, downLeft.x, downRight.x }) - toWorldBiasX) / toWorldScale), 0, sizeX - 1);
			int minz = Mathf.Clamp(Mathf.FloorToInt((Mathf.Min(new float[4] { upLeft.z, upRight.z, downLeft.z, downRight.z }) - toWorldBiasZ) / toWorldScale), 0, sizeZ - 1);

			int maxx = Mathf.Clamp(Mathf.FloorToInt((Mathf.Max(new float[4] { upLeft.x, upRight.x, downLeft.x, downRight.x }) - toWorldBiasX) / toWorldScale), 0, sizeX - 1);
			int maxz = Mathf.Clamp(Mathf.FloorToInt((Mathf.Max(new float[4] { upLeft.z, upRight.z, downLeft.z, downRight.z }) - toWorldBiasZ) / toWorldScale), 0, sizeZ - 1);

			for (int z = minz; z <= maxz; z++)
			{
				// Centre of cell z in world space. Each cell in the box is tested at its centre.
				float worldZ = (z + 0.5f) * toWorldScale + toWorldBiasZ;
				for (int x = minx; x <= maxx; x++)
				{
					float worldX = (x + 0.5f) * toWorldScale + toWorldBiasX;
					// Uses the portal's own height so that only the x/z offset decides the result.
					// A cell belongs to the portal only if its centre lies strictly inside the
					// local ±5 square.
					Vec2 localPoint = portal.transform.InverseTransformPoint(worldX, portal.transform.position.y, worldZ);
					if (Mathf.Abs(localPoint.x) < 5 && Mathf.Abs(localPoint.z) < 5) {
						areaMap[(z * sizeX + x)] = area.index;
					}
				}
			}
		}

		// Portal props stamp the exact cells listed in their dynamics' affectedBlocks rather than
		// a square.
		for (int i = 0, max = MonoBehaviourSingletonEditMode<TerrainManager>.Instance.surfaceMap.propMap.props.Count; i < max; i++)
		{
			PropObject propObject = MonoBehaviourSingletonEditMode<TerrainManager>.Instance.surfaceMap.propMap.props[i];
			if (propObject.portal && propObject.prototype != null && propObject.dynamics != null && propObject.modelObject)
			{
				ServerPortal serverPortal = new ServerPortal();
				serverPortal.movementRestriction = propObject.prototype.GetBlockFlags();
				serverPortal.name = propObject.modelObject.name;
				if (propObject.modelObject.transform.parent != null)
				{
					serverPortal.parentName = propObject.modelObject.transform.parent.name;
				}
				serverPortal.source = propObject.modelObject;
				propObject.SetServerPortal(serverPortal);

				BlockMapArea area = new BlockMapArea();
				area.portal = serverPortal;
				area.center = propObject.modelObject.transform.position;

				area.index = (byte)areas.Count;
				areas.Add(area);

				for (int j = 0, jmax = propObject.dynamics.affectedBlocks.Length; j < jmax; j++)
				{
					areaMap[propObject.dynamics.affectedBlocks[j]] = area.index;
				}
			}
		}

		// Chain info is collected for every bridge first, so that the next loop can follow
		// previous/next links from any segment.
		for (int i = 0, max = bridges.Length; i < max; i++)
		{
			GameObject bridgeObject = bridges[i];
			BridgeFeedback bridgeFeedback = bridgeObject ? bridgeObject.GetComponent<BridgeFeedback>() : null;
			if (bridgeFeedback)
			{
				bridgeFeedback.CollectBridgeChainInfo();
			}
		}

		// Portals from bridges
		for (int i = 0, max = bridges.Length; i < max; i++)
		{
			GameObject bridgeObject = bridges[i];
			BridgeFeedback bridgeFeedback = bridgeObject ? bridgeObject.GetComponent<BridgeFeedback>() : null;
			if (bridgeFeedback == null)
				continue;

			// Only the first segment of a chain starts an area. Every later segment is reached by
			// walking nextSegment, so the whole chain shares one index and its centre is the mean
			// of the segment positions.
			if (bridgeFeedback.chainInfo.previousSegment == null)
			{
				ServerPortal serverPortal = new ServerPortal
				{
					movementRestriction = EBlockFlag.None,
					name = bridgeObject.name,
					source = bridgeObject,
				};
				bridgeFeedback.chainInfo.portal = serverPortal;

				BlockMapArea area = new BlockMapArea();
				area.index = (byte)areas.Count;
				area.portal = serverPortal;

				Vec2 center = Vec2.zero;
				int count = 0;
				while (bridgeFeedback != null)
				{
					center += bridgeFeedback.transform.position;
					count += 1;
					for (int i2 = 0, max2 = bridgeFeedback.propDynamics.affectedBlocks.Length; i2 < max2; i2++)
					{
						areaMap[bridgeFeedback.propDynamics.affectedBlocks[i2]] = area.index;
					}

					bridgeFeedback = bridgeFeedback.chainInfo.nextSegment;
				}
				if (count > 0)
				{
					area.center = center / count;
					areas.Add(area);
				}
			}
		}

		// Every cell still unassigned that is not fully restricted and not deep water seeds a
		// flood fill. Cells the fill absorbs become nonzero, so they are not seeded again.
		for (int i = 0; i < mapSize; i++)
		{
			if (areaMap[i] == 0 && (map[i] & EBlockFlag.RestrictAll) != EBlockFlag.RestrictAll && ((byte)(map[i] & EBlockFlag.DeepWater) == 0))
			{
				BlockMapArea area = new BlockMapArea();
				area.index = (byte) areas.Count;
				if (FloodFillAreaMap(area, i % sizeX, i / sizeX, area.index))
				{
					areas.Add(area);
					// Indices are stored as bytes. With null at slot 0, a count of 256 means index
					// 255 is in use, the largest a byte holds, so filling stops here.
					if (areas.Count > 255) {
						UnityEngine.Debug.LogError($"Too many areas");
						break;
					}
				}
			}
		}

		// Checks that each portal area touches exactly two areas and logs the portal when it does
		// not. It stops at the first plain area because portal areas come first in the list.
		for (int i = 1; i < areas.Count; i++)
		{
			BlockMapArea area = areas[i];
			if (!area.hasPortal)
			{
				break;
			}
			if (area.connections.Count != 2)
			{
				UnityEngine.Debug.LogError($"Portal {area.portal.parentName} :: {area.portal.name} of area {i} has {area.connections.Count} connections", area.portal.source);
			}
		}

		// For each plain area, every pair of portal areas it touches is linked to each other, with
		// via set to the plain area between them. Portal-to-portal routes can then skip the plain
		// area. AreaConnection is a struct, so via is set on the copies that get added.
		for (int i = 1; i < areas.Count; i++)
		{
			BlockMapArea area = areas[i];
			if (!area.hasPortal)
			{
				for (int j = 0; j < area.connections.Count; j++)
				{
					AreaConnection connection = area.connections[j];
					connection.via = area;
					// Two adjacent plain areas are not expected. The pairing for this connection
					// stops and an error is logged.
					if (!connection.area.hasPortal)
					{
						UnityEngine.Debug.LogError($"An area is connected to another non-portal area");
						break;
					}
					for (int k = j + 1; k < area.connections.Count; k++)
					{
						AreaConnection otherConnection = area.connections[k];
						otherConnection.via = area;
						if (!otherConnection.area.hasPortal)
						{
							break;
						}
						connection.area.connections.Add(otherConnection);
						otherConnection.area.connections.Add(connection);
					}
				}
			}
		}
	}

	/// <summary>
	/// Holds the border cell centres shared with one neighbouring area during a single flood fill.
	/// </summary>
	struct NeighbourRecord
	{
		internal List<Vec2> borderPoints;
	}

	/// <summary>
	/// World position to cell, clamped to the grid, so points outside the map report the area of
	/// the nearest edge cell. Returns null for unassigned cells.
	/// </summary>
	internal BlockMapArea GetAreaAt(Vec2 v)
	{
		int x = Mathf.Clamp(Mathf.FloorToInt((v.x - toWorldBiasX) / toWorldScale), 0, sizeX - 1);
		int z = Mathf.Clamp(Mathf.FloorToInt((v.z - toWorldBiasZ) / toWorldScale), 0, sizeZ - 1);

		int mapVal = areaMap[z * sizeX + x];
		return mapVal > 0 ? areas[mapVal] : null;
	}

	internal byte GetCellAreaIndex(int cellIdx)
	{
		return areaMap[cellIdx];
	}

	/// <summary>
	/// Index offset from a footprint's first cell to its middle cell. Example: size 5 with sizeX
	/// 100 gives 2 * 100 + 2 = 202.
	/// </summary>
	internal int GetUnitCenterOffset(int size)
	{
		return ((size / 2) * sizeX) + (size / 2);
	}

	/// <summary>
	/// Breadth-first fill over 4-neighbours. It claims unassigned cells that are neither fully
	/// restricted nor deep water, and records which other areas it touches. Returns false and
	/// releases the seed if only the seed cell was claimed. On success it links the new area with
	/// each neighbour in both directions.
	/// </summary>
	private bool FloodFillAreaMap(BlockMapArea currentArea, int x, int z, byte idx)
	{
		// Sized to the current count. The new area's own index equals areas.Count, so it never
		// needs a slot here, because cells equal to idx are skipped.
		NeighbourRecord[] neighbours = new NeighbourRecord[areas.Count];
		Queue<AreaLocation> floodQueue = new Queue<AreaLocation>();

		areaMap[z * sizeX + x] = idx;
		floodQueue.Enqueue(new AreaLocation { x = x, z = z });
		int visited = 1;

		while (floodQueue.Count > 0)
		{
			// Guard on the frontier size, (sizeX + sizeZ) * 4 entries. Exceeding it throws and
			// aborts the whole GenerateAreaMap call.
			if (floodQueue.Count > ((sizeX + sizeZ) * 4))
			{
				throw new Exception("Queue too large");
			}
			AreaLocation currentPoint = floodQueue.Dequeue();
			// The four steps move one struct copy through the neighbours in turn. From (x, z), +1
			// x gives (x+1, z), -2 x gives (x-1, z), +1 x +1 z gives (x, z+1), and -2 z gives (x,
			// z-1). The enqueued values are copies, so later steps do not alter them.
			for (int i = 0; i < 4; i++)
			{
				switch (i)
				{
					case 0: currentPoint.x++; break;
					case 1: currentPoint.x -= 2; break;
					case 2: currentPoint.x++; currentPoint.z++; break;
					case 3: currentPoint.z -= 2; break;
				}

				if (currentPoint.x < 0 || currentPoint.x > (sizeX - 1) || currentPoint.z < 0 || currentPoint.z > (sizeZ - 1))
				{
					continue;
				}

				int mapVal = areaMap[currentPoint.z * sizeX + currentPoint.x];
				if (mapVal != idx)
				{
					// A cell owned by another area is a border. Its centre is recorded once for
					// each fill cell that touches it, so cells touched from several sides weigh
					// more in the average.
					if (mapVal != 0)
					{
						if (neighbours[mapVal].borderPoints == null)
						{
							neighbours[mapVal].borderPoints = new List<Vec2>();
						}
						neighbours[mapVal].borderPoints.Add(BlockToPoint(currentPoint.x, currentPoint.z, 1));
					}
					else if ((map[currentPoint.z * sizeX + currentPoint.x] & EBlockFlag.RestrictAll) != EBlockFlag.RestrictAll
					         && (map[currentPoint.z * sizeX + currentPoint.x] & EBlockFlag.DeepWater) != EBlockFlag.DeepWater)
					{
						areaMap[currentPoint.z * sizeX + currentPoint.x] = idx;
						floodQueue.Enqueue(currentPoint);
						visited += 1;
					}
				}
			}
		}
		// A lone passable cell does not form an area. It returns to 0, and because the seeding
		// loop only moves forward, it is not tried again.
		if (visited <= 1)
		{
			areaMap[z * sizeX + x] = 0;
			return false;
		}

		for (int i = 0; i < neighbours.Length; i++)
		{
			if (neighbours[i].borderPoints != null)
			{
				if (!areas[i].hasPortal)
				{
					UnityEngine.Debug.LogError($"Areas connected without portals in between !!!");
				}

				Vec2 pointForAverage = Vec2.zero;
				for (int j = 0, max = neighbours[i].borderPoints.Count; j < max; j++)
				{
					pointForAverage += neighbours[i].borderPoints[j];
				}
				// The corridor is the mean of the border cell centres, one point per neighbouring
				// area, and it is stored on both sides of the connection.
				pointForAverage /= neighbours[i].borderPoints.Count;

				currentArea.connections.Add(new AreaConnection { area = areas[i], corridor = pointForAverage });
				areas[i].connections.Add(new AreaConnection { area = currentArea, corridor = pointForAverage });
			}
		}

		return true;
	}

	/// <summary>
	/// Must run after deserialization and before path work or LinecastCached. When the map has
	/// exactly 4194304 cells, the shared PathManager array is used instead of a new one.
	/// </summary>
	internal void InitRuntime()
	{
		mapSize = sizeX * sizeZ;
		visitedNodes = (mapSize == 4194304) ? PathManager.VisitedNodes : new Path.VisitedNode[mapSize];
	}

	/// <summary>
	/// Resets every per-cell path state, including the Blocked/Walkable results cached by
	/// LinecastCached.
	/// </summary>
	internal void PrepareNewPath()
	{
		Array.Clear(visitedNodes, 0, mapSize);
	}

	/// <summary>
	/// Resamples the cells under a world box on a clone only. It does nothing on a non-clone.
	/// Example: a min x at cell coordinate 10.2 gives floor(10.7) - 1 = 9, and a max at 20.6 gives
	/// floor(21.1) + 1 = 22, so columns 9 to 21 are redone with one cell of margin.
	/// </summary>
	internal void UpdateMap(Vec2 min, Vec2 max)
	{
		if (!clone)
		{
			return;
		}

		// Clamped to sizeX rather than sizeX - 1 because the private UpdateMap treats the upper
		// bounds as exclusive.
		int xMin = Mathf.Clamp(Mathf.FloorToInt((min.x - toWorldBiasX) / toWorldScale + 0.5f) - 1, 0, sizeX);
		int zMin = Mathf.Clamp(Mathf.FloorToInt((min.z - toWorldBiasZ) / toWorldScale + 0.5f) - 1, 0, sizeZ);
		int xMax = Mathf.Clamp(Mathf.FloorToInt((max.x - toWorldBiasX) / toWorldScale + 0.5f) + 1, 0, sizeX);
		int zMax = Mathf.Clamp(Mathf.FloorToInt((max.z - toWorldBiasZ) / toWorldScale + 0.5f) + 1, 0, sizeZ);
		UpdateMap(xMin, zMin, xMax, zMax, true);
	}

	private void UpdateMap(int fromX, int fromZ, int toX, int toZ, bool runtime)
	{
		// Without a LevelLimits instance, the limit rect covers the whole grid, so no cell gets
		// MapEdge.
		int xMin = 0, zMin = 0, xMax = sizeX, zMax = sizeZ;

		if (MonoBehaviourSingletonEditMode<LevelLimits>.Instance)
		{
			LevelLimits.LevelRect limitRect = MonoBehaviourSingletonEditMode<LevelLimits>.Instance.limitRect;
			xMin = Mathf.Clamp(Mathf.FloorToInt((limitRect.minX - toWorldBiasX) / toWorldScale + 0.5f), 0, sizeX);
			zMin = Mathf.Clamp(Mathf.FloorToInt((limitRect.minZ - toWorldBiasZ) / toWorldScale + 0.5f), 0, sizeZ);
			xMax = Mathf.Clamp(Mathf.FloorToInt((limitRect.maxX - toWorldBiasX) / toWorldScale + 0.5f), 0, sizeX);
			zMax = Mathf.Clamp(Mathf.FloorToInt((limitRect.maxZ - toWorldBiasZ) / toWorldScale + 0.5f), 0, sizeZ);
		}

		for (int z = fromZ; z < toZ; z++)
		{
			for (int x = fromX; x < toX; x++)
			{
				// Samples at the cell's corner from a height of 100. The result replaces every
				// flag in the cell, so marks made earlier, such as Dynamic, are lost for resampled
				// cells.
				Vector3 position = new Vector3(x * toWorldScale + toWorldBiasX, 100, z * toWorldScale + toWorldBiasZ);
				SurfaceTypes.SurfaceType surface = MonoBehaviourSingletonEditMode<TerrainManager>.Instance.GetSurfaceInfo(position, runtime);
				map[z * sizeX + x] = surface.movementFlags;
				if (runtime)
				{
					// MapEdge is added only in runtime updates, for cells outside the level limit
					// rect (upper bounds exclusive).
					if (x < xMin || z < zMin || x >= xMax || z >= zMax)
					{
						map[z * sizeX + x] |= EBlockFlag.MapEdge;
					}
				}
			}
		}
	}

	/// <summary>
	/// Recomputes MapEdge against the current limit rect. Cells inside always lose it. With
	/// onlyOpen, cells outside are left unchanged, so the playable area can grow without re-closing
	/// cells.
	/// </summary>
	internal void UpdateMapEdge(bool onlyOpen)
	{
		LevelLimits.LevelRect limitRect = MonoBehaviourSingletonEditMode<LevelLimits>.Instance.limitRect;
		int xMin = Mathf.Clamp(Mathf.FloorToInt((limitRect.minX - toWorldBiasX) / toWorldScale + 0.5f), 0, sizeX);
		int zMin = Mathf.Clamp(Mathf.FloorToInt((limitRect.minZ - toWorldBiasZ) / toWorldScale + 0.5f), 0, sizeZ);
		int xMax = Mathf.Clamp(Mathf.FloorToInt((limitRect.maxX - toWorldBiasX) / toWorldScale + 0.5f), 0, sizeX);
		int zMax = Mathf.Clamp(Mathf.FloorToInt((limitRect.maxZ - toWorldBiasZ) / toWorldScale + 0.5f), 0, sizeZ);

		for (int z = 0; z < sizeZ; z++)
		{
			for (int x = 0; x < sizeX; x++)
			{
				if (x < xMin || x >= xMax || z < zMin || z >= zMax)
				{
					if (onlyOpen)
					{
						continue;
					}
					map[z * sizeX + x] |= EBlockFlag.MapEdge;
				}
				else
				{
					map[z * sizeX + x] &= ~EBlockFlag.MapEdge;
				}
			}
		}
	}

	/// <summary>
	/// Returns the world centre of the size-cell footprint nearest to pos, clamped so the whole
	/// footprint lies in the grid. Example: with pos at cell coordinate 10.3 and size 4, round(8.3)
	/// = 8, so the footprint covers cells 8 to 11 and the point returned is at cell coordinate 10.
	/// </summary>
	internal Vec2 SnapToBlock(Vec2 pos, float sizeInMeters)
	{
		int size = Mathf.RoundToInt(sizeInMeters / toWorldScale);
		int x = Mathf.Clamp(Mathf.RoundToInt((pos.x - toWorldBiasX) / toWorldScale - 0.5f * size), 0, sizeX - size);
		int z = Mathf.Clamp(Mathf.RoundToInt((pos.z - toWorldBiasZ) / toWorldScale - 0.5f * size), 0, sizeZ - size);
		return BlockToPoint(x, z, size);
	}

	/// <summary>
	/// World centre of a size x size block whose first cell is (x, z). With size 1 this is the cell
	/// centre.
	/// </summary>
	internal Vec2 BlockToPoint(int x, int z, int size)
	{
		return new Vec2((x + 0.5f * size) * toWorldScale + toWorldBiasX, (z + 0.5f * size) * toWorldScale + toWorldBiasZ);
	}

	/// <summary>
	/// Converts the world centre and diameter to the footprint's first cell, clamped like
	/// SnapToBlock, then ORs flags into the disc. A diameter that rounds to 0 cells changes
	/// nothing.
	/// </summary>
	internal void MarkBlockmap(Vec2 pos, float sizeInMeters, EBlockFlag flags)
	{
		int size = Mathf.RoundToInt(sizeInMeters / toWorldScale);
		int x = Mathf.Clamp(Mathf.RoundToInt((pos.x - toWorldBiasX) / toWorldScale - 0.5f * size), 0, sizeX - size);
		int z = Mathf.Clamp(Mathf.RoundToInt((pos.z - toWorldBiasZ) / toWorldScale - 0.5f * size), 0, sizeZ - size);
		MarkBlockmap(z * sizeX + x, size, flags);
	}

	/// <summary>
	/// Marks the cells of a size x size square whose centres lie strictly inside the inscribed
	/// circle. Example: size 4 has h = 2 and r2 = 4. Corner cell (0,0) scores 2.25 + 2.25 = 4.5, so
	/// it is left out and 12 of the 16 cells are marked. idx must leave the square inside the map,
	/// because nothing here checks bounds.
	/// </summary>
	internal void MarkBlockmap(int idx, int size, EBlockFlag flags)
	{
		float h = 0.5f * size;
		float r2 = h * h;
		for (int z = 0; z < size; z++)
		{
			for (int x = 0; x < size; x++)
			{
				if (Utils.Sqr(x + 0.5f - h) + Utils.Sqr(z + 0.5f - h) < r2)
				{
					map[idx + z * sizeX + x] |= flags;
				}
			}
		}
	}

	internal void UnmarkBlockmap(Vec2 pos, float sizeInMeters, EBlockFlag flags)
	{
		int size = Mathf.RoundToInt(sizeInMeters / toWorldScale);
		int x = Mathf.Clamp(Mathf.RoundToInt((pos.x - toWorldBiasX) / toWorldScale - 0.5f * size), 0, sizeX - size);
		int z = Mathf.Clamp(Mathf.RoundToInt((pos.z - toWorldBiasZ) / toWorldScale - 0.5f * size), 0, sizeZ - size);
		UnmarkBlockmap(z * sizeX + x, size, flags);
	}

	/// <summary>
	/// Uses the same disc as MarkBlockmap but clears the bits. Flags that other sources set on the
	/// same cells are cleared as well.
	/// </summary>
	internal void UnmarkBlockmap(int idx, int size, EBlockFlag flags)
	{
		float h = 0.5f * size;
		float r2 = h * h;
		for (int z = 0; z < size; z++)
		{
			for (int x = 0; x < size; x++)
			{
				if (Utils.Sqr(x + 0.5f - h) + Utils.Sqr(z + 0.5f - h) < r2)
				{
					map[idx + z * sizeX + x] &= ~flags;
				}
			}
		}
	}

	internal void UnmarkTreeOnBlockmap(Tree tree)
	{
		UnmarkTreeOnBlockmap(tree, tree.transform.position);
	}

	/// <summary>
	/// Clears only the vehicle restrictions whose trample interaction is Evade, over a 1-unit disc
	/// at pos. Other flags in those cells stay.
	/// </summary>
	internal void UnmarkTreeOnBlockmap(Tree tree, Vec2 pos)
	{
		if (tree.trampleProperties.interactionWithLightVehicle == Tree.TrampleProperties.Interaction.Evade)
		{
			UnmarkBlockmap(pos, 1, EBlockFlag.RestrictLightVehicle);
		}
		if (tree.trampleProperties.interactionWithHeavyVehicle == Tree.TrampleProperties.Interaction.Evade)
		{
			UnmarkBlockmap(pos, 1, EBlockFlag.RestrictHeavyVehicle);
		}
	}

	/// <summary>
	/// Records the snapped footprint and logs a warning. It does not touch map.
	/// </summary>
	internal void MarkDebugBlock(Vec2 pos, float sizeInMeters)
	{
		int size = Mathf.RoundToInt(sizeInMeters / toWorldScale);
		int x = Mathf.Clamp(Mathf.RoundToInt((pos.x - toWorldBiasX) / toWorldScale - 0.5f * size), 0, sizeX - size);
		int z = Mathf.Clamp(Mathf.RoundToInt((pos.z - toWorldBiasZ) / toWorldScale - 0.5f * size), 0, sizeZ - size);
		debugBlocks.Add(new DebugBlock { x = x, z = z, size = size });

		UnityEngine.Debug.LogWarning($"Debug blockmap flag has been removed");
	}

	internal void ClearDebugBlocks()
	{
		UnityEngine.Debug.LogWarning($"Debug blockmap flag has been removed");
	}

	/// <summary>
	/// Tells whether two discs overlap. It temporarily sets Dynamic under the first disc, tests the
	/// second footprint for Dynamic, then clears it. Dynamic bits that were already near pos2 also
	/// count as overlap, and any Dynamic already inside the first disc is gone afterwards.
	/// </summary>
	internal bool OverlapBlocks(Vec2 pos1, float size1, Vec2 pos2, float size2)
	{
		bool ret = false;
		MarkBlockmap(pos1, size1, EBlockFlag.Dynamic);
		int size = Mathf.RoundToInt(size2 / toWorldScale);
		int x = Mathf.Clamp(Mathf.RoundToInt((pos2.x - toWorldBiasX) / toWorldScale - 0.5f * size), 0, sizeX - size);
		int z = Mathf.Clamp(Mathf.RoundToInt((pos2.z - toWorldBiasZ) / toWorldScale - 0.5f * size), 0, sizeZ - size);
		if (IsBlockRestricted(z * sizeX + x, size, EBlockFlag.Dynamic))
		{
			ret = true;
		}
		UnmarkBlockmap(pos1, size1, EBlockFlag.Dynamic);
		return ret;
	}

	internal bool IsBlockWalkable(int idx, int size, EBlockFlag movementFlags)
	{
		return !IsBlockRestricted(idx, size, movementFlags);
	}

	/// <summary>
	/// idx is the footprint's first cell. Returns true if any cell of the size-wide disc has any
	/// bit of movementFlags. Sizes 1, 2 and 4 to 16 are unrolled row by row into runs of
	/// consecutive cells. Any other size, such as 0, 3 or above 16, uses the generic loop at the
	/// end. There is no bounds check, so callers must keep the footprint inside the grid.
	/// </summary>
	internal bool IsBlockRestricted(int idx, int size, EBlockFlag movementFlags)
	{
		if (size == 1)
		{
			return (map[idx] & movementFlags) != 0;
		}
		if (size == 2)
		{
			return ((map[idx] & movementFlags) != 0) || ((map[idx + 1] & movementFlags) != 0) || ((map[idx + sizeX] & movementFlags) != 0) || ((map[idx + sizeX + 1] & movementFlags) != 0);
		}
		// Unrolled rows trace the disc test of MarkBlockmap. For size 4 they are 2, 4, 4 and 2
		// cells, with the short rows starting one cell in.
		if (size == 4)
		{
			if (Linecheck02(idx + 1, movementFlags))
				return true;
			idx += sizeX;
			if (Linecheck04(idx, movementFlags))
				return true;
			idx += sizeX;
			if (Linecheck04(idx, movementFlags))
				return true;
			idx += sizeX;
			if (Linecheck02(idx + 1, movementFlags))
				return true;

			return false;
		}
		if (size == 5)
		{
			if (Linecheck03(idx + 1, movementFlags))
				return true;
			idx += sizeX;
			if (Linecheck05(idx, movementFlags))
				return true;
			idx += sizeX;
			if (Linecheck05(idx, movementFlags))
				return true;
			idx += sizeX;
			if (Linecheck05(idx, movementFlags))
				return true;
			idx += sizeX;
			if (Linecheck03(idx + 1, movementFlags))
				return true;

			return false;
		}
		if (size == 6)
		{
			if (Linecheck04(idx + 1, movementFlags))
				return true;
			idx += sizeX;
			if (Linecheck06(idx, movementFlags))
				return true;
			idx += sizeX;
			if (Linecheck06(idx, movementFlags))
				return true;
			idx += sizeX;
			if (Linecheck06(idx, movementFlags))
				return true;
			idx += sizeX;
			if (Linecheck06(idx, movementFlags))
				return true;
			idx += sizeX;
			if (Linecheck04(idx + 1, movementFlags))
				return true;

			return false;
		}
		if (size == 7)
		{
			if (Linecheck03(idx + 2, movementFlags))
				return true;
			idx += sizeX;
			if (Linecheck05(idx + 1, movementFlags))
				return true;
			idx += sizeX;
			if (Linecheck07(idx, movementFlags))
				return true;
			idx += sizeX;
			if (Linecheck07(idx, movementFlags))
				return true;
			idx += sizeX;
			if (Linecheck07(idx, movementFlags))
				return true;
			idx += sizeX;
			if (Linecheck05(idx + 1, movementFlags))
				return true;
			idx += sizeX;
			if (Linecheck03(idx + 2, movementFlags))
				return true;
			return false;
		}
		if (size == 8)
		{
			if (Linecheck04(idx + 2, movementFlags))
				return true;
			idx += sizeX;
			if (Linecheck06(idx + 1, movementFlags))
				return true;
			idx += sizeX;
			if (Linecheck08(idx, movementFlags))
				return true;
			idx += sizeX;
			if (Linecheck08(idx, movementFlags))
				return true;
			idx += sizeX;
			if (Linecheck08(idx, movementFlags))
				return true;
			idx += sizeX;
			if (Linecheck08(idx, movementFlags))
				return true;
			idx += sizeX;
			if (Linecheck06(idx + 1, movementFlags))
				return true;
			idx += sizeX;
			if (Linecheck04(idx + 2, movementFlags))
				return true;

			return false;
		}
		if (size == 9)
		{
			if (Linecheck05(idx + 2, movementFlags))
				return true;
			idx += sizeX;
			if (Linecheck07(idx + 1, movementFlags))
				return true;
			idx += sizeX;
			if (Linecheck09(idx, movementFlags))
				return true;
			idx += sizeX;
			if (Linecheck09(idx, movementFlags))
				return true;
			idx += sizeX;
			if (Linecheck09(idx, movementFlags))
				return true;
			idx += sizeX;
			if (Linecheck09(idx, movementFlags))
				return true;
			idx += sizeX;
			if (Linecheck09(idx, movementFlags))
				return true;
			idx += sizeX;
			if (Linecheck07(idx + 1, movementFlags))
				return true;
			idx += sizeX;
			if (Linecheck05(idx + 2, movementFlags))
				return true;

			return false;
		}
		// For size 10 the runs are 4, 8, 8, 10, 10, 10, 10, 8, 8 and 4 cells. For example, row 0
		// starts at idx + 3 because cell (3,0) scores 2.25 + 20.25 = 22.5 < 25 while cell (2,0)
		// scores 26.5.
		if (size == 10)
		{
			if (Linecheck04(idx + 3, movementFlags))
				return true;
			idx += sizeX;
			if (Linecheck08(idx + 1, movementFlags))
				return true;
			idx += sizeX;
			if (Linecheck08(idx + 1, movementFlags))
				return true;
			idx += sizeX;
			if (Linecheck10(idx, movementFlags))
				return true;
			idx += sizeX;
			if (Linecheck10(idx, movementFlags))
				return true;
			idx += sizeX;
			if (Linecheck10(idx, movementFlags))
				return true;
			idx += sizeX;
			if (Linecheck10(idx, movementFlags))
				return true;
			idx += sizeX;
			if (Linecheck08(idx + 1, movementFlags))
				return true;
			idx += sizeX;
			if (Linecheck08(idx + 1, movementFlags))
				return true;
			idx += sizeX;
			if (Linecheck04(idx + 3, movementFlags))
				return true;

			return false;
		}
		if (size == 11)
		{
			if (Linecheck05(idx + 3, movementFlags))
				return true;
			idx += sizeX;
			if (Linecheck07(idx + 2, movementFlags))
				return true;
			idx += sizeX;
			if (Linecheck09(idx + 1, movementFlags))
				return true;
			idx += sizeX;
			if (Linecheck11(idx, movementFlags))
				return true;
			idx += sizeX;
			if (Linecheck11(idx, movementFlags))
				return true;
			idx += sizeX;
			if (Linecheck11(idx, movementFlags))
				return true;
			idx += sizeX;
			if (Linecheck11(idx, movementFlags))
				return true;
			idx += sizeX;
			if (Linecheck11(idx, movementFlags))
				return true;
			idx += sizeX;
			if (Linecheck09(idx + 1, movementFlags))
				return true;
			idx += sizeX;
			if (Linecheck07(idx + 2, movementFlags))
				return true;
			idx += sizeX;
			if (Linecheck05(idx + 3, movementFlags))
				return true;

			return false;
		}
		if (size == 12)
		{
			if (Linecheck04(idx + 4, movementFlags))
				return true;
			idx += sizeX;
			if (Linecheck08(idx + 2, movementFlags))
				return true;
			idx += sizeX;
			if (Linecheck10(idx + 1, movementFlags))
				return true;
			idx += sizeX;
			if (Linecheck10(idx + 1, movementFlags))
				return true;
			idx += sizeX;
			if (Linecheck12(idx, movementFlags))
				return true;
			idx += sizeX;
			if (Linecheck12(idx, movementFlags))
				return true;
			idx += sizeX;
			if (Linecheck12(idx, movementFlags))
				return true;
			idx += sizeX;
			if (Linecheck12(idx, movementFlags))
				return true;
			idx += sizeX;
			if (Linecheck10(idx + 1, movementFlags))
				return true;
			idx += sizeX;
			if (Linecheck10(idx + 1, movementFlags))
				return true;
			idx += sizeX;
			if (Linecheck08(idx + 2, movementFlags))
				return true;
			idx += sizeX;
			if (Linecheck04(idx + 4, movementFlags))
				return true;

			return false;
		}
		if (size == 13)
		{
			if (Linecheck05(idx + 4, movementFlags))
				return true;
			idx += sizeX;
			if (Linecheck09(idx + 2, movementFlags))
				return true;
			idx += sizeX;
			if (Linecheck11(idx + 1, movementFlags))
				return true;
			idx += sizeX;
			if (Linecheck11(idx + 1, movementFlags))
				return true;
			idx += sizeX;
			if (Linecheck13(idx, movementFlags))
				return true;
			idx += sizeX;
			if (Linecheck13(idx, movementFlags))
				return true;
			idx += sizeX;
			if (Linecheck13(idx, movementFlags))
				return true;
			idx += sizeX;
			if (Linecheck13(idx, movementFlags))
				return true;
			idx += sizeX;
			if (Linecheck13(idx, movementFlags))
				return true;
			idx += sizeX;
			if (Linecheck11(idx + 1, movementFlags))
				return true;
			idx += sizeX;
			if (Linecheck11(idx + 1, movementFlags))
				return true;
			idx += sizeX;
			if (Linecheck09(idx + 2, movementFlags))
				return true;
			idx += sizeX;
			if (Linecheck05(idx + 4, movementFlags))
				return true;

			return false;
		}
		if (size == 14)
		{
			if (Linecheck06(idx + 4, movementFlags))
				return true;
			idx += sizeX;
			if (Linecheck08(idx + 3, movementFlags))
				return true;
			idx += sizeX;
			if (Linecheck10(idx + 2, movementFlags))
				return true;
			idx += sizeX;
			if (Linecheck12(idx + 1, movementFlags))
				return true;
			idx += sizeX;
			if (Linecheck14(idx, movementFlags))
				return true;
			idx += sizeX;
			if (Linecheck14(idx, movementFlags))
				return true;
			idx += sizeX;
			if (Linecheck14(idx, movementFlags))
				return true;
			idx += sizeX;
			if (Linecheck14(idx, movementFlags))
				return true;
			idx += sizeX;
			if (Linecheck14(idx, movementFlags))
				return true;
			idx += sizeX;
			if (Linecheck14(idx, movementFlags))
				return true;
			idx += sizeX;
			if (Linecheck12(idx + 1, movementFlags))
				return true;
			idx += sizeX;
			if (Linecheck10(idx + 2, movementFlags))
				return true;
			idx += sizeX;
			if (Linecheck08(idx + 3, movementFlags))
				return true;
			idx += sizeX;
			if (Linecheck06(idx + 4, movementFlags))
				return true;

			return false;
		}
		if (size == 15)
		{
			if (Linecheck05(idx + 5, movementFlags))
				return true;
			idx += sizeX;
			if (Linecheck09(idx + 3, movementFlags))
				return true;
			idx += sizeX;
			if (Linecheck11(idx + 2, movementFlags))
				return true;
			idx += sizeX;
			if (Linecheck13(idx + 1, movementFlags))
				return true;
			idx += sizeX;
			if (Linecheck13(idx + 1, movementFlags))
				return true;
			idx += sizeX;
			if (Linecheck15(idx, movementFlags))
				return true;
			idx += sizeX;
			if (Linecheck15(idx, movementFlags))
				return true;
			idx += sizeX;
			if (Linecheck15(idx, movementFlags))
				return true;
			idx += sizeX;
			if (Linecheck15(idx, movementFlags))
				return true;
			idx += sizeX;
			if (Linecheck15(idx, movementFlags))
				return true;
			idx += sizeX;
			if (Linecheck13(idx + 1, movementFlags))
				return true;
			idx += sizeX;
			if (Linecheck13(idx + 1, movementFlags))
				return true;
			idx += sizeX;
			if (Linecheck11(idx + 2, movementFlags))
				return true;
			idx += sizeX;
			if (Linecheck09(idx + 3, movementFlags))
				return true;
			idx += sizeX;
			if (Linecheck05(idx + 5, movementFlags))
				return true;

			return false;
		}
		if (size == 16)
		{
			if (Linecheck06(idx + 5, movementFlags))
				return true;
			idx += sizeX;
			if (Linecheck10(idx + 3, movementFlags))
				return true;
			idx += sizeX;
			if (Linecheck12(idx + 2, movementFlags))
				return true;
			idx += sizeX;
			if (Linecheck14(idx + 1, movementFlags))
				return true;
			idx += sizeX;
			if (Linecheck14(idx + 1, movementFlags))
				return true;
			idx += sizeX;
			if (Linecheck16(idx, movementFlags))
				return true;
			idx += sizeX;
			if (Linecheck16(idx, movementFlags))
				return true;
			idx += sizeX;
			if (Linecheck16(idx, movementFlags))
				return true;
			idx += sizeX;
			if (Linecheck16(idx, movementFlags))
				return true;
			idx += sizeX;
			if (Linecheck16(idx, movementFlags))
				return true;
			idx += sizeX;
			if (Linecheck16(idx, movementFlags))
				return true;
			idx += sizeX;
			if (Linecheck14(idx + 1, movementFlags))
				return true;
			idx += sizeX;
			if (Linecheck14(idx + 1, movementFlags))
				return true;
			idx += sizeX;
			if (Linecheck12(idx + 2, movementFlags))
				return true;
			idx += sizeX;
			if (Linecheck10(idx + 3, movementFlags))
				return true;
			idx += sizeX;
			if (Linecheck06(idx + 5, movementFlags))
				return true;

			return false;
		}
		// The generic disc loop handles any size. The error is logged for unlisted sizes except on
		// naval levels.
		if (!MonoBehaviourSingletonEditMode<TerrainManager>.Instance.isNavalLevel)
		{
			UnityEngine.Debug.LogError($"IsBlockRestricted: Not optimized for size = " + size + "\n");
		}
		float h = 0.5f * size;
		float r2 = h * h;
		for (int z = 0; z < size; z++)
		{
			for (int x = 0; x < size; x++)
			{
				if (Utils.Sqr(x + 0.5f - h) + Utils.Sqr(z + 0.5f - h) < r2 && ((map[idx + z * sizeX + x] & movementFlags) != 0))
				{
					return true;
				}
			}
		}

		return false;
	}

	/// <summary>
	/// Each LinecheckNN tests NN consecutive cells starting at idx within one row and stops at the
	/// first cell that has any bit of f.
	/// </summary>
	private bool Linecheck01(int idx, EBlockFlag f)
	{
		return (map[idx] & f) != 0;
	}
	private bool Linecheck02(int idx, EBlockFlag f)
	{
		return ((map[idx] & f) != 0) || ((map[idx + 1] & f) != 0);
	}
	private bool Linecheck03(int idx, EBlockFlag f)
	{
		return ((map[idx] & f) != 0) || ((map[idx + 1] & f) != 0) ||
			((map[idx + 2] & f) != 0);
	}
	private bool Linecheck04(int idx, EBlockFlag f)
	{
		return ((map[idx] & f) != 0) || ((map[idx + 1] & f) != 0) ||
			((map[idx + 2] & f) != 0) || ((map[idx + 3] & f) != 0);
	}
	private bool Linecheck05(int idx, EBlockFlag f)
	{
		return ((map[idx] & f) != 0) || ((map[idx + 1] & f) != 0) ||
			((map[idx + 2] & f) != 0) || ((map[idx + 3] & f) != 0) || ((map[idx + 4] & f) != 0);
	}
	private bool Linecheck06(int idx, EBlockFlag f)
	{
		return ((map[idx] & f) != 0) || ((map[idx + 1] & f) != 0) ||
			((map[idx + 2] & f) != 0) || ((map[idx + 3] & f) != 0) || ((map[idx + 4] & f) != 0) ||
			((map[idx + 5] & f) != 0);
	}
	private bool Linecheck07(int idx, EBlockFlag f)
	{
		return ((map[idx] & f) != 0) || ((map[idx + 1] & f) != 0) ||
			((map[idx + 2] & f) != 0) || ((map[idx + 3] & f) != 0) || ((map[idx + 4] & f) != 0) ||
			((map[idx + 5] & f) != 0) || ((map[idx + 6] & f) != 0);
	}
	private bool Linecheck08(int idx, EBlockFlag f)
	{
		return ((map[idx] & f) != 0) || ((map[idx + 1] & f) != 0) ||
			((map[idx + 2] & f) != 0) || ((map[idx + 3] & f) != 0) || ((map[idx + 4] & f) != 0) ||
			((map[idx + 5] & f) != 0) || ((map[idx + 6] & f) != 0) || ((map[idx + 7] & f) != 0);
	}
	private bool Linecheck09(int idx, EBlockFlag f)
	{
		return ((map[idx] & f) != 0) || ((map[idx + 1] & f) != 0) ||
			((map[idx + 2] & f) != 0) || ((map[idx + 3] & f) != 0) || ((map[idx + 4] & f) != 0) ||
			((map[idx + 5] & f) != 0) || ((map[idx + 6] & f) != 0) || ((map[idx + 7] & f) != 0) ||
			((map[idx + 8] & f) != 0);
	}
	private bool Linecheck10(int idx, EBlockFlag f)
	{
		return ((map[idx] & f) != 0) || ((map[idx + 1] & f) != 0) ||
			((map[idx + 2] & f) != 0) || ((map[idx + 3] & f) != 0) || ((map[idx + 4] & f) != 0) ||
			((map[idx + 5] & f) != 0) || ((map[idx + 6] & f) != 0) || ((map[idx + 7] & f) != 0) ||
			((map[idx + 8] & f) != 0) || ((map[idx + 9] & f) != 0);
	}
	private bool Linecheck11(int idx, EBlockFlag f)
	{
		return ((map[idx] & f) != 0) || ((map[idx + 1] & f) != 0) ||
			((map[idx + 2] & f) != 0) || ((map[idx + 3] & f) != 0) || ((map[idx + 4] & f) != 0) ||
			((map[idx + 5] & f) != 0) || ((map[idx + 6] & f) != 0) || ((map[idx + 7] & f) != 0) ||
			((map[idx + 8] & f) != 0) || ((map[idx + 9] & f) != 0) || ((map[idx + 10] & f) != 0);
	}
	private bool Linecheck12(int idx, EBlockFlag f)
	{
		return ((map[idx] & f) != 0) || ((map[idx + 1] & f) != 0) ||
			((map[idx + 2] & f) != 0) || ((map[idx + 3] & f) != 0) || ((map[idx + 4] & f) != 0) ||
			((map[idx + 5] & f) != 0) || ((map[idx + 6] & f) != 0) || ((map[idx + 7] & f) != 0) ||
			((map[idx + 8] & f) != 0) || ((map[idx + 9] & f) != 0) || ((map[idx + 10] & f) != 0) ||
			((map[idx + 11] & f) != 0);
	}
	private bool Linecheck13(int idx, EBlockFlag f)
	{
		return ((map[idx] & f) != 0) || ((map[idx + 1] & f) != 0) ||
			((map[idx + 2] & f) != 0) || ((map[idx + 3] & f) != 0) || ((map[idx + 4] & f) != 0) ||
			((map[idx + 5] & f) != 0) || ((map[idx + 6] & f) != 0) || ((map[idx + 7] & f) != 0) ||
			((map[idx + 8] & f) != 0) || ((map[idx + 9] & f) != 0) || ((map[idx + 10] & f) != 0) ||
			((map[idx + 11] & f) != 0) || ((map[idx + 12] & f) != 0);
	}
	private bool Linecheck14(int idx, EBlockFlag f)
	{
		return ((map[idx] & f) != 0) || ((map[idx + 1] & f) != 0) ||
			((map[idx + 2] & f) != 0) || ((map[idx + 3] & f) != 0) || ((map[idx + 4] & f) != 0) ||
			((map[idx + 5] & f) != 0) || ((map[idx + 6] & f) != 0) || ((map[idx + 7] & f) != 0) ||
			((map[idx + 8] & f) != 0) || ((map[idx + 9] & f) != 0) || ((map[idx + 10] & f) != 0) ||
			((map[idx + 11] & f) != 0) || ((map[idx + 12] & f) != 0) || ((map[idx + 13] & f) != 0);
	}
	private bool Linecheck15(int idx, EBlockFlag f)
	{
		return ((map[idx] & f) != 0) || ((map[idx + 1] & f) != 0) ||
			((map[idx + 2] & f) != 0) || ((map[idx + 3] & f) != 0) || ((map[idx + 4] & f) != 0) ||
			((map[idx + 5] & f) != 0) || ((map[idx + 6] & f) != 0) || ((map[idx + 7] & f) != 0) ||
			((map[idx + 8] & f) != 0) || ((map[idx + 9] & f) != 0) || ((map[idx + 10] & f) != 0) ||
			((map[idx + 11] & f) != 0) || ((map[idx + 12] & f) != 0) || ((map[idx + 13] & f) != 0) ||
			((map[idx + 14] & f) != 0);
	}
	private bool Linecheck16(int idx, EBlockFlag f)
	{
		return ((map[idx] & f) != 0) || ((map[idx + 1] & f) != 0) ||
			((map[idx + 2] & f) != 0) || ((map[idx + 3] & f) != 0) || ((map[idx + 4] & f) != 0) ||
			((map[idx + 5] & f) != 0) || ((map[idx + 6] & f) != 0) || ((map[idx + 7] & f) != 0) ||
			((map[idx + 8] & f) != 0) || ((map[idx + 9] & f) != 0) || ((map[idx + 10] & f) != 0) ||
			((map[idx + 11] & f) != 0) || ((map[idx + 12] & f) != 0) || ((map[idx + 13] & f) != 0) ||
			((map[idx + 14] & f) != 0) || ((map[idx + 15] & f) != 0);
	}
	/// <summary>
	/// Returns false when the footprint would leave the grid, as well as when it is blocked. The
	/// size is at least 1 cell.
	/// </summary>
	internal bool IsBLockFree(Vec2 v, float sizeInMeters, EBlockFlag movementFlags)
	{
		int size = (int)Mathf.Max(1, Mathf.Round(sizeInMeters / toWorldScale));
		// Shifts to the footprint's first cell, plus 0.5 so that the floor below acts as rounding.
		// Example: scale 1, zero bias, x = 10 and size 4 give 8.5, then cell 8, so cells 8 to 11
		// centre on 10.
		v.x = (v.x - toWorldBiasX) / toWorldScale - 0.5f * size + 0.5f;
		v.z = (v.z - toWorldBiasZ) / toWorldScale - 0.5f * size + 0.5f;
		if (v.x < 0 || v.x > (sizeX - size) || v.z < 0 || v.z > (sizeZ - size))
		{
			return false;
		}
		int x = Mathf.FloorToInt(v.x);
		int z = Mathf.FloorToInt(v.z);
		return !IsBlockRestricted(z * sizeX + x, size, movementFlags);
	}

	/// <summary>
	/// Sweeps a footprint of size cells from v1 to v2 and returns true when every tested footprint
	/// is clear. It returns false if either end lies off the grid or any footprint along the line
	/// is restricted. Endpoints are converted like IsBLockFree.
	/// </summary>
	internal bool Linecast(Vec2 v1, Vec2 v2, int size, EBlockFlag movementFlags)
	{
		v1.x = (v1.x - toWorldBiasX) / toWorldScale - 0.5f * size + 0.5f;
		v1.z = (v1.z - toWorldBiasZ) / toWorldScale - 0.5f * size + 0.5f;
		v2.x = (v2.x - toWorldBiasX) / toWorldScale - 0.5f * size + 0.5f;
		v2.z = (v2.z - toWorldBiasZ) / toWorldScale - 0.5f * size + 0.5f;
		if (v1.x < 0 || v1.x > (sizeX - size) || v1.z < 0 || v1.z > (sizeZ - size))
		{
			return false;
		}
		if (v2.x < 0 || v2.x > (sizeX - size) || v2.z < 0 || v2.z > (sizeZ - size))
		{
			return false;
		}
		float dx = Mathf.Abs(v1.x - v2.x);
		float dz = Mathf.Abs(v1.z - v2.z);
		int zStart = Mathf.FloorToInt(v1.z);
		int zFinish = Mathf.FloorToInt(v2.z);
		int xStart = Mathf.FloorToInt(v1.x);
		int xFinish = Mathf.FloorToInt(v2.x);
		// When both ends fall in the same cell, a single footprint test decides.
		if (xStart == xFinish && zStart == zFinish)
		{
			if (IsBlockRestricted(zStart * sizeX + xStart, size, movementFlags))
			{
				return false;
			}
			return true;
		}
		// Walks the axis with the larger travel, so the slope k along it is at most 1 in
		// magnitude. Within one step the line then crosses at most two cells of the other axis,
		// and testing the first and last of them covers the span.
		if (dx <= dz)
		{
			if (v1.z > v2.z)
			{
				Utils.Swap(ref v1, ref v2);
				Utils.Swap(ref zStart, ref zFinish);
			}
			// x = k * z + b. Example: v1 (0.5, 0.5) and v2 (2.5, 4.5) give k = 0.5 and b = 0.25.
			// Row z = 1 spans x from floor(0.75) = 0 to ceil(1.25) - 1 = 1, so footprints at x 0
			// and 1 are tested.
			float k = (v2.x - v1.x) / (v2.z - v1.z);
			float b = v1.x - k * v1.z;
			for (int z = zStart; z <= zFinish; z++)
			{
				// For a falling line, the ceiling and floor swap roles, so xStart is the left end
				// of the row's span and xFinish its right end.
				if (k >= 0)
				{
					xStart = Mathf.FloorToInt(k * Mathf.Max(v1.z, z) + b);
					xFinish = Mathf.CeilToInt(k * Mathf.Min(v2.z, z + 1) + b) - 1;
				}
				else
				{
					xStart = Mathf.CeilToInt(k * Mathf.Max(v1.z, z) + b) - 1;
					xFinish = Mathf.FloorToInt(k * Mathf.Min(v2.z, z + 1) + b);
				}
				if (IsBlockRestricted(z * sizeX + xStart, size, movementFlags))
				{
					return false;
				}
				if (xFinish != xStart && IsBlockRestricted(z * sizeX + xFinish, size, movementFlags))
				{
					return false;
				}
			}
		}
		else
		{
			// Same walk with x as the major axis and z = k * x + b.
			if (v1.x > v2.x)
			{
				Utils.Swap(ref v1, ref v2);
				Utils.Swap(ref xStart, ref xFinish);
			}
			float k = (v2.z - v1.z) / (v2.x - v1.x);
			float b = v1.z - k * v1.x;
			for (int x = xStart; x <= xFinish; x++)
			{
				if (k >= 0)
				{
					zStart = Mathf.FloorToInt(k * Mathf.Max(v1.x, x) + b);
					zFinish = Mathf.CeilToInt(k * Mathf.Min(v2.x, x + 1) + b) - 1;
				}
				else
				{
					zStart = Mathf.CeilToInt(k * Mathf.Max(v1.x, x) + b) - 1;
					zFinish = Mathf.FloorToInt(k * Mathf.Min(v2.x, x + 1) + b);
				}
				if (IsBlockRestricted(zStart * sizeX + x, size, movementFlags))
				{
					return false;
				}
				if (zFinish != zStart && IsBlockRestricted(zFinish * sizeX + x, size, movementFlags))
				{
					return false;
				}
			}
		}

		return true;
	}

	/// <summary>
	/// Same walk as Linecast, but each footprint result is cached per first-cell index in
	/// visitedNodes. The cache does not record size or flags, so both must stay the same between
	/// PrepareNewPath calls, and InitRuntime must have allocated visitedNodes.
	/// </summary>
	internal bool LinecastCached(Vec2 v1, Vec2 v2, int size, EBlockFlag movementFlags)
	{
		v1.x = (v1.x - toWorldBiasX) / toWorldScale - 0.5f * size + 0.5f;
		v1.z = (v1.z - toWorldBiasZ) / toWorldScale - 0.5f * size + 0.5f;
		v2.x = (v2.x - toWorldBiasX) / toWorldScale - 0.5f * size + 0.5f;
		v2.z = (v2.z - toWorldBiasZ) / toWorldScale - 0.5f * size + 0.5f;
		if (v1.x < 0 || v1.x > (sizeX - size) || v1.z < 0 || v1.z > (sizeZ - size))
		{
			return false;
		}
		if (v2.x < 0 || v2.x > (sizeX - size) || v2.z < 0 || v2.z > (sizeZ - size))
		{
			return false;
		}
		float dx = Mathf.Abs(v1.x - v2.x);
		float dz = Mathf.Abs(v1.z - v2.z);
		int zStart = Mathf.FloorToInt(v1.z);
		int zFinish = Mathf.FloorToInt(v2.z);
		int xStart = Mathf.FloorToInt(v1.x);
		int xFinish = Mathf.FloorToInt(v2.x);
		if (xStart == xFinish && zStart == zFinish)
		{
			if (IsBlockRestrictedCached(zStart * sizeX + xStart, size, movementFlags))
			{
				return false;
			}
			return true;
		}
		if (dx <= dz)
		{
			if (v1.z > v2.z)
			{
				Utils.Swap(ref v1, ref v2);
				Utils.Swap(ref zStart, ref zFinish);
			}
			float k = (v2.x - v1.x) / (v2.z - v1.z);
			float b = v1.x - k * v1.z;
			for (int z = zStart; z <= zFinish; z++)
			{
				if (k >= 0)
				{
					xStart = Mathf.FloorToInt(k * Mathf.Max(v1.z, z) + b);
					xFinish = Mathf.CeilToInt(k * Mathf.Min(v2.z, z + 1) + b) - 1;
				}
				else
				{
					xStart = Mathf.CeilToInt(k * Mathf.Max(v1.z, z) + b) - 1;
					xFinish = Mathf.FloorToInt(k * Mathf.Min(v2.z, z + 1) + b);
				}
				if (IsBlockRestrictedCached(z * sizeX + xStart, size, movementFlags))
				{
					return false;
				}
				if (xFinish != xStart && IsBlockRestrictedCached(z * sizeX + xFinish, size, movementFlags))
				{
					return false;
				}
			}
		}
		else
		{
			if (v1.x > v2.x)
			{
				Utils.Swap(ref v1, ref v2);
				Utils.Swap(ref xStart, ref xFinish);
			}
			float k = (v2.z - v1.z) / (v2.x - v1.x);
			float b = v1.z - k * v1.x;
			for (int x = xStart; x <= xFinish; x++)
			{
				if (k >= 0)
				{
					zStart = Mathf.FloorToInt(k * Mathf.Max(v1.x, x) + b);
					zFinish = Mathf.CeilToInt(k * Mathf.Min(v2.x, x + 1) + b) - 1;
				}
				else
				{
					zStart = Mathf.CeilToInt(k * Mathf.Max(v1.x, x) + b) - 1;
					zFinish = Mathf.FloorToInt(k * Mathf.Min(v2.x, x + 1) + b);
				}
				if (IsBlockRestrictedCached(zStart * sizeX + x, size, movementFlags))
				{
					return false;
				}
				if (zFinish != zStart && IsBlockRestrictedCached(zFinish * sizeX + x, size, movementFlags))
				{
					return false;
				}
			}
		}

		return true;
	}

	/// <summary>
	/// Any state other than Blocked or Walkable is treated as unknown. The full test then runs and
	/// its result is stored.
	/// </summary>
	private bool IsBlockRestrictedCached(int idx, int size, EBlockFlag movementFlags)
	{
		Path.NodeState state = visitedNodes[idx].state;
		if (state == Path.NodeState.Blocked)
		{
			return true;
		}
		if (state == Path.NodeState.Walkable)
		{
			return false;
		}

		if (IsBlockRestricted(idx, size, movementFlags))
		{
			visitedNodes[idx].state = Path.NodeState.Blocked;
			return true;
		}
		else
		{
			visitedNodes[idx].state = Path.NodeState.Walkable;
			return false;
		}
	}

	/// <summary>
	/// Walks from from toward to in projectionResolution steps and returns the last free sample
	/// before the first blocked one. If the start itself is blocked, it returns from. If no sample
	/// is blocked, it returns to.
	/// </summary>
	internal Vec2 ProjectPosition(Vec2 from, Vec2 to, float sizeInMeters, EBlockFlag flags)
	{
		Vec2 last = from;
		Vec2 dir = to - from;
		// Example: a distance of 2.3 gives 4 samples, at 0, 0.5, 1 and 1.5 along the way. A
		// distance under 0.5 gives no samples, and to is returned at once.
		int steps = Mathf.FloorToInt(dir.magnitude / projectionResolution);
		dir.Normalize();
		dir *= projectionResolution;
		for (int i = 0; i < steps; i++)
		{
			if (!IsBLockFree(from, sizeInMeters, flags))
			{
				return last;
			}
			last = from;
			from += dir;
		}
		return to;
	}

	/// <summary>
	/// Delegates the search to a new Path. The optional dynamic map is passed through, and the 2D
	/// result is placed on the ground with a height offset of 0.
	/// </summary>
	internal static UnityEngine.Vector3 FindNearestValidPoint(UnityEngine.Vector3 position, float sizeInMeters, EBlockFlag movementMask, BlockMap dynamicBlockMapToCheck = null)
	{
		Path path = new Path();
		Vec2 ret = path.FindNearestValidPoint(position, sizeInMeters, movementMask, dynamicBlockMapToCheck);
		return TerrainManager.AlignToGround(ret, 0f);
	}

	/// <summary>
	/// A link from one area to another. corridor is the mean of the shared border cells, or the
	/// copied corridor of a portal link. via is the plain area crossed when two portals are linked
	/// through it.
	/// </summary>
	internal struct AreaConnection
	{
		internal BlockMapArea area;
		internal BlockMapArea via;
		internal Vec2 corridor;
	}

	/// <summary>
	/// Node of the area graph. index matches its position in areas, and hasPortal separates portal
	/// areas from flood-filled ones.
	/// </summary>
	internal class BlockMapArea : IComparable<BlockMapArea>
	{
		public BlockMapArea()
		{
		}

		internal byte index;
		internal ServerPortal portal;
		internal Vec2 center;
		internal List<AreaConnection> connections = new List<AreaConnection>();

		internal BlockMapArea parentArea;
		internal BlockMapArea transferArea;
		internal bool blocked;
		internal float proximity;
		internal float cost;

		internal bool hasPortal => portal != null;

		/// <summary>
		/// Orders areas by ascending cost.
		/// </summary>
		public int CompareTo(BlockMapArea other)
		{
			return this.cost.CompareTo(other.cost);
		}
	}

	/// <summary>
	/// Footprint recorded by MarkDebugBlock, in cells.
	/// </summary>
	struct DebugBlock
	{
		internal int x;
		internal int z;
		internal int size;
	}
}
