/*
 * Buckets server units into a square grid of 16-wide cells over a map centred on the origin, so
 * that radius queries scan only nearby cells. Callers get a cell index from Vec2ToCell and add or
 * remove units themselves, and the queries then read those buckets. GetAllUnitsAround builds a new
 * list, the filtered variant prunes that list by type masks, and Enumerator walks the same cells
 * lazily without building a list.
 */
using Kite;
using UnityEngine;
using System.Collections.Generic;

class UnitGrid
{
	int MapWidth;
	float HalfMapWidth;
	int UnitGridCellWidth;
	float UnitGridCellWidthInv;
	int UnitGridWidth;
	int UnitGridSize;

	readonly List<ServerUnit>[] unitGrid;

	internal UnitGrid()
	{
		MapWidth = TerrainManager.Instance.mapWidth;
		HalfMapWidth = (float)MapWidth / 2;
		UnitGridCellWidth = 16;
		UnitGridCellWidthInv = 1f / UnitGridCellWidth;
		// Ceiling division gives a partial last strip its own cells: a 100-wide map gives
		// (100+15)/16 = 7 columns and 49 cells.
		UnitGridWidth = (MapWidth + UnitGridCellWidth - 1) / UnitGridCellWidth;
		UnitGridSize = UnitGridWidth * UnitGridWidth;
		unitGrid = new List<ServerUnit>[UnitGridSize];
		for (int i = 0; i < UnitGridSize; i++) {
			unitGrid[i] = new List<ServerUnit>();
		}
	}

	internal int Vec2ToCell(Vec2 pos)
	{
		// Shifts centred coordinates into 0..MapWidth before scaling: with width 100, x = -50 maps
		// to column 0 and x = 49 to column 6.
		int x = (int)((pos.x + HalfMapWidth) * UnitGridCellWidthInv);
		int z = (int)((pos.z + HalfMapWidth) * UnitGridCellWidthInv);
		if (x >= 0 && x < UnitGridWidth && z >= 0 && z < UnitGridWidth)
			return x + z * UnitGridWidth;
		else
			return -1;
	}

	internal void AddToCell(ServerUnit unit, int cell)
	{
		// The cell must be a valid index, so a -1 from Vec2ToCell has to be checked by the caller
		// first.
		unitGrid[cell].Add(unit);
	}

	internal void RemoveFromCell(ServerUnit unit, int cell)
	{
		// Only the first matching entry is removed, so the unit must be removed from the same cell
		// it was added to.
		unitGrid[cell].Remove(unit);
	}

	/// <summary>
	/// The returned enumerator is already started: loop on MoveNext and read its unit field.
	/// </summary>
	internal Enumerator GetUnitsInAround(Vec2 pos, float radius)
	{
		Enumerator enumerator = new Enumerator();
		enumerator.Start(this, pos, radius);
		return enumerator;
	}

	internal List<ServerUnit> GetAllUnitsAroundFiltered(Vec2 pos, float radius, UnitType excludedUnitTypesMask = UnitType.None, Subtype excludedSubTypesMask = Subtype.None, AuxiliaryType excludedAuxTypesMask = AuxiliaryType.None)
	{
		var units = GetAllUnitsAround(pos, radius);
		// Walks backwards so that RemoveAt never shifts an entry that has not been checked yet. A
		// unit is dropped if it matches any bit of any of the three masks.
		for (var index = units.Count - 1; index >= 0; index--) {
			var unit = units[index];
			if (((unit.GetUnitType() & excludedUnitTypesMask) != 0) || ((unit.prototype.subtype & excludedSubTypesMask) != 0) || ((unit.prototype.auxType & excludedAuxTypesMask) != 0))
				units.RemoveAt(index);
		}
		return units;
	}

	internal List<ServerUnit> GetAllUnitsAround(Vec2 pos, float radius)
	{
		List<ServerUnit> units = new List<ServerUnit>();

		// Clamped cell range covering the query square, with exclusive upper bounds: width 100, x
		// 0, radius 10 gives floor(40/16) = 2 to ceil(60/16) = 4, so columns 2 and 3.
		int minx = Mathf.Max(Mathf.FloorToInt((pos.x + HalfMapWidth - radius) * UnitGridCellWidthInv), 0);
		int maxx = Mathf.Min(Mathf.CeilToInt((pos.x + HalfMapWidth + radius) * UnitGridCellWidthInv), UnitGridWidth);
		int minz = Mathf.Max(Mathf.FloorToInt((pos.z + HalfMapWidth - radius) * UnitGridCellWidthInv), 0);
		int maxz = Mathf.Min(Mathf.CeilToInt((pos.z + HalfMapWidth + radius) * UnitGridCellWidthInv), UnitGridWidth);

		float sqrRadius = radius * radius;
		for (int z = minz; z < maxz; z++) {
			for (int x = minx; x < maxx; x++) {
				foreach (var unit in unitGrid[x + z * UnitGridWidth]) {
					// The squared distance trims the corners of the square; a unit exactly on the
					// radius is excluded.
					if (((Vec2)unit.ServerPosition - pos).sqrMagnitude < sqrRadius)
						units.Add(unit);
				}
			}
		}

		return units;
	}

	internal struct Enumerator
	{
		List<ServerUnit>[] unitGrid;
		/// <summary>
		/// The cell enumerator is kept between MoveNext calls, so changing that cell's list
		/// mid-walk makes the List enumerator throw.
		/// </summary>
		List<ServerUnit>.Enumerator unitGridCellEnumerator;
		int minx;
		int maxx;
		int minz;
		int maxz;
		int x;
		int z;
		Vec2 pos;
		float sqrRadius;

		internal ServerUnit unit;

		/// <summary>
		/// Resume state: 0 means fresh, 1 means paused after a hit, and 2 means finished, after
		/// which MoveNext throws.
		/// </summary>
		int ip;
		int unitGridWidth;

		internal void Start(UnitGrid parent, Vec2 pos, float radius)
		{
			unitGrid = parent.unitGrid;
			minx = Mathf.Max(Mathf.FloorToInt((pos.x + parent.HalfMapWidth - radius) * parent.UnitGridCellWidthInv), 0);
			maxx = Mathf.Min(Mathf.CeilToInt((pos.x + parent.HalfMapWidth + radius) * parent.UnitGridCellWidthInv), parent.UnitGridWidth);
			minz = Mathf.Max(Mathf.FloorToInt((pos.z + parent.HalfMapWidth - radius) * parent.UnitGridCellWidthInv), 0);
			maxz = Mathf.Min(Mathf.CeilToInt((pos.z + parent.HalfMapWidth + radius) * parent.UnitGridCellWidthInv), parent.UnitGridWidth);
			unitGridWidth = parent.UnitGridWidth;
			this.pos = pos;
			this.sqrRadius = radius * radius;
			unit = null;
			ip = 0;
		}

		internal bool MoveNext()
		{
			if (ip == 2)
				throw new System.InvalidOperationException();

			bool resume = ip == 1;
			if (!resume)
				z = minz;
			for (; z < maxz; z++) {
				if (!resume)
					x = minx;
				for (; x < maxx; x++) {
					if (!resume)
						unitGridCellEnumerator = unitGrid[x + z * unitGridWidth].GetEnumerator();
					// Cleared after the resumed cell, so later rows reset x and later cells fetch
					// fresh enumerators.
					resume = false;
					while (unitGridCellEnumerator.MoveNext()) {
						unit = unitGridCellEnumerator.Current;
						if (((Vec2)unit.ServerPosition - pos).sqrMagnitude < sqrRadius) {
							ip = 1;
							return true;
						}
					}
				}
			}
			unit = null;
			ip = 2;
			return false;
		}
	}
}
