/*
 * Flag values, each a distinct bit, combine with bitwise OR.
 */
using System;

[Flags]
public enum WarshipMode
{
	Attacker = 1,
	Support = 2,
	Avoider = 4,
	Escort = 8,
	FLAKHandler = 16,
	TorpedoHandler = 32,
	Carrier = 64,
}
