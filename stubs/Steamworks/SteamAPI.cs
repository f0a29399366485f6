// Stand-in for Steamworks: the callback pump.
namespace Steamworks
{
	public static class SteamAPI
	{
		public static void RunCallbacks() { SteamStandIn.RunCallbacks(); }
	}
}
