/// <summary>
/// UnitPrototype's inspector conditions name Destroyer 1, Cruiser 2 and AircraftCarrier 3; Off is
/// None (not a watercraft).
/// </summary>
public enum WatercraftType
{
	None,
	Off = None,
	Destroyer,
	Cruiser,
	AircraftCarrier,
	SmallFry,
	Light,
	Standard,
}
