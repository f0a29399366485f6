/// <summary>
/// Support data a unit group may carry; the group keeps it out of saved games.
/// </summary>
public class SupportInfo
{
}
