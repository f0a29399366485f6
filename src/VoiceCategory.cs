using System;

/// <summary>
/// A bit mask of what a unit's voice set fits. Values from AircraftAttack to NavalAttackDestroyed
/// mark naval pack units, whose leader speaks for the pack.
/// </summary>
[Flags]
public enum VoiceCategory
{
	Wheels = 1,
	Tracks = 2,
	AircraftAttack = 4,
	NavalAttackDestroyed = 8,
}
