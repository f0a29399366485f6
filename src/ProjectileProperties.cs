/*
 * Flags enum: each value is its own bit, so values combine.
 */
using System;

[Flags]
public enum ProjectileProperties
{
	None = 0,
	FreeFall = 1,
	Soft = 2,
	Physics2D_AOE = 4,
}
