/*
 * Traits that a unit or object can combine. Each member except None is its own bit, from 0 to 22,
 * so any mix fits in one value and None means no trait at all.
 */
using System;

/// <summary>
/// With Flags, ToString prints a combination as comma-separated names.
/// </summary>
[Flags]
public enum AuxiliaryType
{
    None = 0,
    Stationary = 1 << 0,
    ParkedUnit = 1 << 1,
    DiggedHole = 1 << 2,
    MountedArtillery = 1 << 3,
    Module = 1 << 4,
    TargetableModule = 1 << 5,
    CaptureLocked = 1 << 6,
    Watercraft = 1 << 7,
    Train = 1 << 8,
    Amphibious = 1 << 9,
    AquaticObject = 1 << 10,
    PontoonBridge = 1 << 11,
    HiddenReserveCave = 1 << 12,
    DeployedHeavyGun = 1 << 13,
    SpecialForcesSoldier = 1 << 14,
    DetailedProxy = 1 << 15,
    PlayerOwned = 1 << 16,
    RescueVehicle = 1 << 17,
    InfantrySupply = 1 << 18,
    AircraftDetector = 1 << 19,
    Autonomous = 1 << 20,
    DestroyableObject = 1 << 21,
    SkipSkillInitialization = 1 << 22
}
