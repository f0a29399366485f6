// Stand-in for the Unity engine: MatchInfo, a relay match joined or created (UnityEngine.Networking.Match).
using UnityEngine.Networking.Types;

namespace UnityEngine.Networking.Match
{
	public class MatchInfo
	{
		public string address { get; set; }
		public int port { get; set; }
		public int domain { get; set; }
		public NetworkID networkId { get; set; } = NetworkID.Invalid;
		public NodeID nodeId { get; set; } = NodeID.Invalid;
	}
}
