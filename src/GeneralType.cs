// Infantry..Support index the general buttons, banners and the profile's per-general arrays; each campaign has
// a skill tree for these three, and the profile's loops run Infantry..Airborne, so Airborne names the last of them.
public enum GeneralType
{
    None = -1,
    Infantry,
    Tank,
    Support,
    Airborne = Support
}
