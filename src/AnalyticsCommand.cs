// Values 0..n-1 index StatisticsSystem.usedAnalyticsCommands; the name is the reported event value.
public enum AnalyticsCommand
{
    None,
    APCRAmmo,
    ImprovedHEAmmo,
    Grenade,
    Panzerfaust,
    ATGrenade,
    OpenHatch,
    LayTNT,
    LayMine,
    Medkit,
    RepairKit,
    Fortify,
    SmokeGrenade,
    SmokeCharge,
    Ram,
    FirePower2,
    EmergencySupplies,
    ReinforceUnit
}
