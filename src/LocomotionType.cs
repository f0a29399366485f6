// Column of GameParams.UnitParams.speedMultipliers rows.
public enum LocomotionType
{
    Tracks = 2,
    Slide = 3,
    Air = 4
}
