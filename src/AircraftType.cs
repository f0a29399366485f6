// Index into AircraftPrototypes.airplanes (Fighter, TacBomber, Recon, HeavyBomber, ParatrooperPlane, then the carrier's naval aircraft).
public enum AircraftType
{
    Invalid = -1,
    Fighter,
    TacBomber,
    Recon,
    HeavyBomber,
    ParatrooperPlane,
    EXTERNAL_AIR_SUPPORT_COUNT,
    NavalFighter = EXTERNAL_AIR_SUPPORT_COUNT,
    AircraftCarrier = EXTERNAL_AIR_SUPPORT_COUNT,
    NavalBomber,
    NavalTorpedoBomber,
    COUNT,
    None = COUNT
}
