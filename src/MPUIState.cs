/// <summary>
/// Screens of the multiplayer menu: map choice, lobby, quick match.
/// </summary>
public enum MPUIState
{
	SelectMap,
	LobbyMenu,
	QuickMatch,
}
