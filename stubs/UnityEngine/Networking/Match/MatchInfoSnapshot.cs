// Stand-in for the Unity engine: MatchInfoSnapshot, one entry of a relay match list (UnityEngine.Networking.Match).
using System.Collections.Generic;
using UnityEngine.Networking.Types;

namespace UnityEngine.Networking.Match
{
	public class MatchInfoSnapshot
	{
		public class MatchInfoDirectConnectSnapshot
		{
			public NodeID nodeId { get; set; }
			public string publicAddress { get; set; }
			public string privateAddress { get; set; }
		}
		public NetworkID networkId { get; set; } = NetworkID.Invalid;
		public string name { get; set; }
		public int maxSize { get; set; }
		public List<MatchInfoDirectConnectSnapshot> directConnectInfos { get; set; } = new List<MatchInfoDirectConnectSnapshot>();
	}
}
