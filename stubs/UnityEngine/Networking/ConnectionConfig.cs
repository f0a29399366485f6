// Stand-in for the Unity engine: ConnectionConfig, the channels and timeouts of a transport host (UnityEngine.Networking).
using System.Collections.Generic;

namespace UnityEngine.Networking
{
	public class ConnectionConfig
	{
		readonly List<QosType> channels = new List<QosType>();
		public uint SendDelay { get; set; } = 10;
		public uint DisconnectTimeout { get; set; } = 2000;
		public uint ConnectTimeout { get; set; } = 2000;
		public byte NetworkDropThreshold { get; set; } = 5;
		public int ChannelCount => channels.Count;
		public byte AddChannel(QosType value) { channels.Add(value); return (byte)(channels.Count - 1); }
		public QosType GetChannel(byte idx) => channels[idx];
	}
}
