// Infantry..Airborne index the general buttons, banners and the profile's per-general arrays.
public enum GeneralType
{
    None = -1,
    Infantry,
    Tank,
    Support,
    Airborne
}
