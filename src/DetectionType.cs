// Column of GameParams.UnitParams.detectionRanges rows (vehicle, infantry, infantry prone, vehicle camo, moving camo).
public enum DetectionType
{
    Vehicle = 0,
    VehicleCamoufluaged = 3,
    CamouflagedVehicle = VehicleCamoufluaged,
    VehicleCamoufluagedMoving = 4
}
