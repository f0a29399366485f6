/*
 * Combinable flags; All is zero, so it sets neither NoTerrain nor NoMinimap.
 */
using System;

[Flags]
public enum MarkerMode
{
	All = 0,
	NoTerrain = 1,
	NoMinimap = 2,
}
