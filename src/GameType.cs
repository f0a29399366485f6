// Multiplayer game mode, sent as a byte in the lobby settings. Normal is domination.
public enum GameType
{
    Normal,
    Classic,
    TeamDeathmatch
}
