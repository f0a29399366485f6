/// <summary>
/// Heavy gun kinds, with None as the zero and so the default value.
/// </summary>
public enum HeavyGunType
{
    None,
    UsHmg,
    JpHmg
}
