/// <summary>
/// Explosion force sizes: NoExplosion is zero, then Small, Normal and Big.
/// </summary>
public enum ExplosionForceType
{
    NoExplosion,
    Small,
    Normal,
    Big
}
