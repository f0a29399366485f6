using System;

/// <summary>
/// A bit mask; the first six bits follow UnitGroup.GetUnitTypeIdx, and UnitPrototype's inspector
/// conditions name Infantry 1, Vehicle 2, Aircraft 4, Building 8, Destructible 16, Armor 32,
/// Trench 128 and Bridge 1024.
/// </summary>
[Flags]
public enum UnitType
{
	None = 0,
	Infantry = 1 << 0,
	Vehicle = 1 << 1,
	Aircraft = 1 << 2,
	Building = 1 << 3,
	Destructible = 1 << 4,
	Armor = 1 << 5,
	ClassicZeppelin = 1 << 6,
	Trench = 1 << 7,
	Dummy = 1 << 8,
	Mine = 1 << 9,
	Bridge = 1 << 10,
	Obstacle = 1 << 11,
	TNT = 1 << 12,
	SatchelCharge = 1 << 13,
	Smoke = 1 << 14,
}
