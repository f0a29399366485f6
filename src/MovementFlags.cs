/*
 * Bit flags that combine with bitwise or; None, being zero, sets none.
 */
using System;

[Flags]
public enum MovementFlags
{
	None = 0,
	SecondaryFree = 1,
	IndependentSteering = 2,
	NoCollision = 4,
	CompletionOwner = 8,
}
