/// <summary>
/// Factory kinds: Off is another name for None at zero, and two CTF kinds follow.
/// </summary>
public enum FactoryType
{
    None,
    Off = None,
    CTFArmor,
    CTFArmorBoat
}
