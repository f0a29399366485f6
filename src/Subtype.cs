using System;

/// <summary>
/// A bit mask (prototypes select sets of subtypes). UnitPrototype's inspector conditions name the
/// bits of Repair (24), Supply (25), Airplane (27), Captureable (29) and MedicalTruck (30).
/// </summary>
[Flags]
public enum Subtype
{
	None = 0,
	HeavyTank = 1 << 0,
	MediumTank = 1 << 1,
	LightTank = 1 << 2,
	SPAntiTank = 1 << 3,
	Rifle = 1 << 4,
	SMG = 1 << 5,
	ATRifle = 1 << 6,
	Sniper = 1 << 7,
	TowedAntiTank = 1 << 8,
	TowedArtillery = 1 << 9,
	SPArtillery = 1 << 10,
	ReconCar = 1 << 11,
	MG = 1 << 12,
	Panzerschreck = 1 << 13,
	Medic = 1 << 14,
	Officer = 1 << 15,
	Mortar = 1 << 16,
	SPAA = 1 << 17,
	AA = 1 << 18,
	Transporter = 1 << 19,
	TankCrew = 1 << 20,
	Pilot = 1 << 21,
	Paratrooper = 1 << 22,
	Engineer = 1 << 23,
	Repair = 1 << 24,
	Supply = 1 << 25,
	CivilCar = 1 << 26,
	Airplane = 1 << 27,
	SandbagInstallation = 1 << 28,
	Captureable = 1 << 29,
	MedicalTruck = 1 << 30,
}
