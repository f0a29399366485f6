// Values 0..n-1 index StatisticsSystem.badgeStatus and ResultsMenuUI.badges.
public enum BadgeType
{
    /// <summary>
    /// Each Extended badge comes right after its base badge, one value higher; the last five badges
    /// have no Extended form.
    /// </summary>
    SteelWall,
    SteelWallExtended,
    KilledVehicleByInfantry,
    KilledVehicleByInfantryExtended,
    Backstab,
    BackstabExtended,
    CaptureEnemyUnit,
    CaptureEnemyUnitExtended,
    Headshot,
    HeadshotExtended,
    DestoryAirplane,
    Wounded,
    Housing,
    Demolisher,
    AirSupport
}
