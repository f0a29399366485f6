/*
 * Bit flags, so one value can combine several request kinds; None is zero.
 */
using System;

[Flags]
public enum SupportRequestTypes
{
	None = 0,
	Repair = 1,
	Ammo = 2,
	Fuel = 4,
}
