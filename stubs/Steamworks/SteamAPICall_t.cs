// Stand-in for Steamworks: the handle of an asynchronous Steam call.
namespace Steamworks
{
	public struct SteamAPICall_t
	{
		public ulong m_SteamAPICall;

		public SteamAPICall_t(ulong value) { m_SteamAPICall = value; }
	}
}
