/*
 * Bit flags that combine with bitwise or; Normal, being zero, means none set.
 */
using System;

[Flags]
public enum MoveMode
{
	Normal = 0,
	Directional = 1,
	EdgeWalk = 2,
	Patrol = 4,
}
