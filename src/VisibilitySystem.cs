using System;
using System.Collections.Generic;
using Kite;
using UnityEngine;

/// <summary>
/// Fog of war. Every few server ticks each team's sight is rebuilt on a grid of fogCellSize-unit
/// cells: each sight point of each unit marks the cells within its sight range that it has a line
/// of sight to, over the terrain and the level's vis height map (one cell per map unit; 100 means
/// "no obstruction of its own"). Cells outside the current level limits are never visible. The
/// local team's grid is drawn into Texture for the fog shader and the minimap.
/// </summary>
[ExecuteInEditMode]
public class VisibilitySystem : MonoBehaviourSingletonEditMode<VisibilitySystem>
{
	/// <summary>
	/// One sight point's marked cells, kept while the point stays in its place with the same range.
	/// A range of -1 marks it out of date.
	/// </summary>
	internal class UnitVisCache
	{
		internal float range = -1;
		internal Vector3 position;
		internal List<int> cells = new List<int>();
	}

	const int maxTeams = 8;
	const int ticksPerUpdate = 5;
	const float targetHeight = 1.5f;
	const float rayStep = 2f;

	public int fogCellSize = 4;

	internal int visMapWidth;
	internal int visMapSize;
	internal bool updatedThisFrame;

	int fogWidth;
	int tickCounter;
	bool[] insideLimits;
	volatile byte[][] teamVisibility;
	byte[] shownVisibility;
	Texture2D fogTexture;
	Color32[] fogPixels;

	internal Texture Texture { get { return fogTexture; } }
	internal Texture rawTexture { get { return fogTexture; } }

	internal void InitSize()
	{
		var terrain = MonoBehaviourSingletonEditMode<TerrainManager>.Instance;
		visMapWidth = terrain ? Mathf.Max(terrain.mapWidth, 0) : 0;
		visMapSize = visMapWidth * visMapWidth;
	}

	internal static void InvalidateVisCache()
	{
		var logic = MonoBehaviourSingleton<GameLogic>.instance;
		if (!logic || logic.activeServerUnits == null)
			return;
		foreach (var unit in logic.activeServerUnits)
			unit.InvalidateVisCache();
	}

	internal void ServerStart()
	{
		teamVisibility = null;
		tickCounter = 0;
	}

	internal void ServerStartAfterTerrainManager()
	{
		InitSize();
		fogWidth = Mathf.Max(1, visMapWidth / Mathf.Max(1, fogCellSize));
		CreateMapBorder();
		UpdateMapBorder();
		Rebuild();
	}

	internal void CreateMapBorder()
	{
		if (fogWidth <= 0)
		{
			InitSize();
			fogWidth = Mathf.Max(1, visMapWidth / Mathf.Max(1, fogCellSize));
		}
		insideLimits = new bool[fogWidth * fogWidth];
		fogPixels = new Color32[fogWidth * fogWidth];
		fogTexture = new Texture2D(fogWidth, fogWidth, TextureFormat.ARGB32, false);
	}

	internal void UpdateMapBorder()
	{
		if (insideLimits == null)
			return;
		var limits = LevelLimits.Instance;
		for (int i = 0; i < insideLimits.Length; i++)
			insideLimits[i] = !limits || limits.IsInside(CellCenter(i));
	}

	internal void ServerUpdate()
	{
		if (++tickCounter < ticksPerUpdate && teamVisibility != null)
			return;
		tickCounter = 0;
		Rebuild();
	}

	internal void ClientUpdate()
	{
		updatedThisFrame = false;
		var visibility = teamVisibility;
		var logic = MonoBehaviourSingleton<GameLogic>.instance;
		if (visibility == null || !logic || fogTexture == null)
			return;
		int team = (int)logic.GetPlayerTeam(logic.localPlayer);
		byte[] grid = team >= 0 && team < maxTeams ? visibility[team] : null;
		if (grid == null || grid == shownVisibility)
			return;
		shownVisibility = grid;
		for (int i = 0; i < grid.Length; i++)
		{
			byte value = grid[i] != 0 ? (byte)255 : (byte)0;
			fogPixels[i] = new Color32(value, value, value, 255);
		}
		fogTexture.SetPixels32(fogPixels);
		fogTexture.Apply();
		updatedThisFrame = true;
	}

	internal bool IsPointVisibleByTeam(Vec2 point, TeamId team)
	{
		var visibility = teamVisibility;
		if (visibility == null)
			return true;
		int index = CellIndex(point);
		if (index < 0)
			return false;
		byte[] grid = (int)team >= 0 && (int)team < maxTeams ? visibility[(int)team] : null;
		return grid != null && grid[index] != 0;
	}

	internal bool IsPointVisibleByPlayer(Vec2 point, PlayerId player)
	{
		var logic = MonoBehaviourSingleton<GameLogic>.instance;
		return !logic || IsPointVisibleByTeam(point, logic.GetPlayerTeam(player));
	}

	internal bool IsPointVisibleByLocalPlayer(Vector3 point)
	{
		var logic = MonoBehaviourSingleton<GameLogic>.instance;
		return !logic || IsPointVisibleByPlayer((Vec2)point, logic.localPlayer);
	}

	int CellIndex(Vec2 point)
	{
		if (fogWidth <= 0)
			return -1;
		int x = Mathf.FloorToInt((point.x + visMapWidth * 0.5f) / fogCellSize);
		int z = Mathf.FloorToInt((point.z + visMapWidth * 0.5f) / fogCellSize);
		if (x < 0 || z < 0 || x >= fogWidth || z >= fogWidth)
			return -1;
		return x + z * fogWidth;
	}

	Vec2 CellCenter(int index)
	{
		return new Vec2((index % fogWidth + 0.5f) * fogCellSize - visMapWidth * 0.5f, (index / fogWidth + 0.5f) * fogCellSize - visMapWidth * 0.5f);
	}

	void Rebuild()
	{
		var logic = MonoBehaviourSingleton<GameLogic>.instance;
		if (!logic || fogWidth <= 0 || logic.activeServerUnits == null)
			return;
		var visibility = new byte[maxTeams][];
		foreach (var unit in logic.activeServerUnits)
		{
			float range = unit.GetSightRange();
			int team = (int)unit.team;
			if (range <= 0f || team < 0 || team >= maxTeams)
				continue;
			var points = unit.GetSightPoints();
			if (points == null)
				continue;
			if (visibility[team] == null)
				visibility[team] = new byte[fogWidth * fogWidth];
			foreach (var point in points)
			{
				var cache = point.visCache;
				if (cache.range != range || (cache.position - point.pos).sqrMagnitude > fogCellSize * fogCellSize * 0.25f)
					FillCache(cache, point.pos, range);
				foreach (int cell in cache.cells)
					visibility[team][cell] = 1;
			}
		}
		teamVisibility = visibility;
	}

	void FillCache(UnitVisCache cache, Vector3 eye, float range)
	{
		cache.range = range;
		cache.position = eye;
		cache.cells.Clear();
		int radius = Mathf.CeilToInt(range / fogCellSize);
		int center = CellIndex((Vec2)eye);
		if (center < 0)
			return;
		int cx = center % fogWidth, cz = center / fogWidth;
		for (int z = Mathf.Max(0, cz - radius); z <= Mathf.Min(fogWidth - 1, cz + radius); z++)
		{
			for (int x = Mathf.Max(0, cx - radius); x <= Mathf.Min(fogWidth - 1, cx + radius); x++)
			{
				int index = x + z * fogWidth;
				if (insideLimits != null && !insideLimits[index])
					continue;
				Vec2 target = CellCenter(index);
				if ((target - (Vec2)eye).magnitude <= range && HasLineOfSight(eye, target))
					cache.cells.Add(index);
			}
		}
	}

	/// <summary>
	/// Follows the ray from the eye to a point just above the ground at target. Terrain in the way
	/// blocks it; vis map obstacles (woods, buildings) block it once the densities the ray passes
	/// under add up to 1. The target's own cell does not hide it.
	/// </summary>
	bool HasLineOfSight(Vector3 eye, Vec2 target)
	{
		var surfaceMap = MonoBehaviourSingletonEditMode<TerrainManager>.Instance ? MonoBehaviourSingletonEditMode<TerrainManager>.Instance.surfaceMap : null;
		Vector3 end = new Vector3(target.x, TerrainManager.GetHeight(new Vector3(target.x, 0f, target.z)) + targetHeight, target.z);
		Vector3 delta = end - eye;
		float length = new Vec2(delta.x, delta.z).magnitude;
		int steps = Mathf.FloorToInt(length / rayStep) - 1;
		float opacity = 0f;
		for (int i = 1; i < steps; i++)
		{
			Vector3 sample = eye + delta * (i * rayStep / length);
			float ground = TerrainManager.GetHeight(sample);
			if (sample.y < ground)
				return false;
			if (surfaceMap == null || surfaceMap.visHeightMap == null)
				continue;
			int vx = Mathf.FloorToInt(sample.x + visMapWidth * 0.5f), vz = Mathf.FloorToInt(sample.z + visMapWidth * 0.5f);
			int visIndex = vx + vz * visMapWidth;
			if (vx < 0 || vz < 0 || vx >= visMapWidth || vz >= visMapWidth || visIndex >= surfaceMap.visHeightMap.Length)
				continue;
			float obstacle = surfaceMap.visHeightMap[visIndex];
			if (obstacle != 100f && sample.y < obstacle)
			{
				opacity += surfaceMap.visDensityMap != null && visIndex < surfaceMap.visDensityMap.Length ? surfaceMap.visDensityMap[visIndex] : 1f;
				if (opacity >= 1f)
					return false;
			}
		}
		return true;
	}
}
