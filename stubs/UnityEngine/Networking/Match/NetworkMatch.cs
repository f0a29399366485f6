// Stand-in for the Unity engine: NetworkMatch, the client of the relay matchmaking service. That service cannot be reached here:
// every request answers success=false (lists come back empty).
using System.Collections.Generic;
using UnityEngine.Networking.Types;

namespace UnityEngine.Networking.Match
{
	public class NetworkMatch : MonoBehaviour
	{
		const string Unreachable = "The matchmaking service cannot be reached.";

		/// <summary>
		/// Each request calls its callback at once, before returning, and returns null, unlike
		/// Unity, which runs the request as a coroutine and answers on a later frame.
		/// </summary>
		public Coroutine CreateMatch(string matchName, uint matchSize, bool advertise, string matchPassword, string publicClientAddress, string privateClientAddress, int eloScoreForMatch, int requestDomain, DataResponseDelegate<MatchInfo> callback)
		{ callback?.Invoke(false, Unreachable, null); return null; }
		public Coroutine JoinMatch(NetworkID netId, string matchPassword, string publicClientAddress, string privateClientAddress, int eloScoreForClient, int requestDomain, DataResponseDelegate<MatchInfo> callback)
		{ callback?.Invoke(false, Unreachable, null); return null; }
		public Coroutine ListMatches(int startPageNumber, int resultPageSize, string matchNameFilter, bool useStrictEloMatching, int eloScoreTarget, int requestDomain, DataResponseDelegate<List<MatchInfoSnapshot>> callback)
		{ callback?.Invoke(false, Unreachable, new List<MatchInfoSnapshot>()); return null; }
		public Coroutine SetMatchAttributes(NetworkID networkId, bool isListed, int requestDomain, BasicResponseDelegate callback)
		{ callback?.Invoke(false, Unreachable); return null; }
		public Coroutine DestroyMatch(NetworkID netId, int requestDomain, BasicResponseDelegate callback)
		{ callback?.Invoke(false, Unreachable); return null; }
		public Coroutine DropConnection(NetworkID netId, NodeID dropNodeId, int requestDomain, BasicResponseDelegate callback)
		{ callback?.Invoke(false, Unreachable); return null; }
	}
}
