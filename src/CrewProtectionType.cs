/// <summary>
/// Two crew protection kinds: Inside is zero, MGGunner is one.
/// </summary>
public enum CrewProtectionType
{
    Inside,
    MGGunner
}
