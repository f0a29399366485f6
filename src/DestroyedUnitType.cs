// Values 0..n-1 (at most 8) index the StatisticsSystem counters.
public enum DestroyedUnitType
{
    Infantry,
    Tank,
    AntiTank,
    Artillery,
    Vehicle,
    Aircraft,
    Other
}
