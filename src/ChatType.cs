/// <summary>
/// Chat channel kinds, numbered 0 to 3 in the declared order.
/// </summary>
public enum ChatType
{
    All,
    Team,
    AI,
    Ping
}
