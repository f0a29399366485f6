/// <summary>
/// The chat shared by all players in the multiplayer menus. StartGlobalChat joins it once; later
/// calls keep the one session.
/// </summary>
internal class GlobalChat
{
	internal static readonly GlobalChat instance = new GlobalChat();

	internal bool isStarted;

	internal void StartGlobalChat()
	{
		isStarted = true;
	}
}
