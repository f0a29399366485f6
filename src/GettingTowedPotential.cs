/// <summary>
/// Towing potential: None is zero, then Towing, then RescueTowing.
/// </summary>
public enum GettingTowedPotential
{
    None,
    Towing,
    RescueTowing
}
