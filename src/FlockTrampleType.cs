// Index into FlockSystemPrototype.trampleProperties.
public enum FlockTrampleType
{
    Infantry,
    LightVehicle,
    HeavyVehicle,
    Impact,
    Shot
}
