/// <summary>
/// Seven driver kinds, numbered 0 to 6 in the declared order.
/// </summary>
public enum DriverType
{
    PathDriver,
    CrewDriver,
    BuildingDriver,
    ParachuteDriver,
    AircraftDriver,
    NavalAircraftDriver,
    NavalDriver
}
