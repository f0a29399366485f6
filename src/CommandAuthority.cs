/// <summary>
/// Command authority values, numbered 0 to 4: None first, Client last.
/// </summary>
public enum CommandAuthority
{
    None,
    Gunner,
    Group,
    Unit,
    Client
}
