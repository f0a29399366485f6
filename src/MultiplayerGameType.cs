/// <summary>
/// How the current multiplayer game was started; Internet is a game from the online lobby.
/// </summary>
public enum MultiplayerGameType
{
	Skirmish,
	QuickMatch,
	LAN,
	Internet,
}
