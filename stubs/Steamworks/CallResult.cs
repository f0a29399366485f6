// Stand-in for Steamworks: waits for one asynchronous call and hands its result to a function
// when SteamAPI.RunCallbacks runs. Setting it again drops the call it waited for before.
using System;

namespace Steamworks
{
	public class CallResult<T>
	{
		public void Set(SteamAPICall_t hAPICall, Action<T, bool> func)
		{
			SteamStandIn.Listen(this, hAPICall, (result, ioFailure) => func((T)result, ioFailure));
		}
	}
}
