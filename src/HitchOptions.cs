/// <summary>
/// Hitch choices; None is zero, so an unset field holds it.
/// </summary>
public enum HitchOptions
{
    None,
    TeleportTractor,
    TeleportTrailer
}
