/// <summary>
/// Multiplayer game kinds: skirmish, LAN and internet, numbered from zero.
/// </summary>
public enum MPUIType
{
	Skirmish,
	LAN,
	Internet,
}
