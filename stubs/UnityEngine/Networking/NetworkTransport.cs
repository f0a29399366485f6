// Stand-in for the Unity engine: NetworkTransport over real UDP sockets. Every host binds, and every packet goes to, the address of the
// setting GAME_NET_ADDRESS (default 127.0.0.1), whatever address the caller names; ports are the caller's. No relay server can be reached.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using UnityEngine.Networking.Types;

namespace UnityEngine.Networking
{
	public static class NetworkTransport
	{
		static readonly Dictionary<int, NetworkHost> hosts = new Dictionary<int, NetworkHost>();
		static int nextHostId;
		static Timer broadcastTimer;
		static int broadcastHostId = -1;

		internal static IPAddress Address
		{
			get
			{
				var s = Environment.GetEnvironmentVariable("GAME_NET_ADDRESS");
				return !string.IsNullOrEmpty(s) && IPAddress.TryParse(s, out var a) ? a : IPAddress.Loopback;
			}
		}
		static NetworkHost Host(int hostId, out byte error)
		{
			error = hosts.TryGetValue(hostId, out var h) ? (byte)NetworkError.Ok : (byte)NetworkError.WrongHost;
			return h;
		}

		/// <summary>
		/// Does nothing, so hosts open without it, unlike Unity, where Init must come before any
		/// other transport call.
		/// </summary>
		public static void Init() { }
		public static void Shutdown() { foreach (var id in new List<int>(hosts.Keys)) RemoveHost(id); }

		public static int AddHost(HostTopology topology, int port = 0, string ip = null)
		{
			try { hosts[nextHostId] = new NetworkHost(topology, Address, port); return nextHostId++; }
			catch (SocketException e) { Debug.LogError("AddHost: cannot open port " + port + ": " + e.Message); return -1; }
		}
		public static bool RemoveHost(int hostId)
		{
			if (!hosts.TryGetValue(hostId, out var h)) return false;
			if (hostId == broadcastHostId) StopBroadcastDiscovery();
			hosts.Remove(hostId);
			h.Close();
			return true;
		}

		public static int Connect(int hostId, string address, int port, int exceptionConnectionId, out byte error)
		{
			var h = Host(hostId, out error);
			return h == null ? 0 : h.Connect(new IPEndPoint(Address, port));
		}
		public static bool Disconnect(int hostId, int connectionId, out byte error)
		{
			var h = Host(hostId, out error);
			if (h == null) return false;
			if (!h.Disconnect(connectionId)) { error = (byte)NetworkError.WrongConnection; return false; }
			return true;
		}
		public static bool Send(int hostId, int connectionId, int channelId, byte[] buffer, int size, out byte error)
		{
			var h = Host(hostId, out error);
			if (h == null) return false;
			if (!h.Send(connectionId, channelId, buffer, size)) { error = (byte)NetworkError.WrongConnection; return false; }
			return true;
		}

		public static NetworkEventType ReceiveFromHost(int hostId, out int connectionId, out int channelId, byte[] buffer, int bufferSize, out int receivedSize, out byte error)
		{
			connectionId = channelId = receivedSize = 0;
			var h = Host(hostId, out error);
			if (h == null) return NetworkEventType.Nothing;
			// Packets are read, resent and kept alive only here, when the caller polls a host,
			// unlike Unity, whose transport does this on its own threads; a host left unpolled
			// lets its connections time out.
			h.Pump();
			if (!h.TryDequeue(out var e)) return NetworkEventType.Nothing;
			connectionId = e.connectionId; channelId = e.channelId; error = e.error;
			if (e.type == NetworkEventType.BroadcastEvent) { h.lastBroadcast = e.data; h.lastBroadcastFrom = e.from; }
			if (e.data != null)
			{
				receivedSize = e.data.Length;
				if (e.data.Length > bufferSize) error = (byte)NetworkError.MessageToLong;
				else Array.Copy(e.data, buffer, e.data.Length);
			}
			return e.type;
		}

		public static void GetConnectionInfo(int hostId, int connectionId, out string address, out int port, out NetworkID network, out NodeID dstNode, out byte error)
		{
			address = ""; port = 0; network = NetworkID.Invalid; dstNode = NodeID.Invalid;
			var h = Host(hostId, out error);
			var c = h?.Get(connectionId);
			if (h != null && c == null) error = (byte)NetworkError.WrongConnection;
			if (c == null) return;
			address = c.remote.Address.ToString(); port = c.remote.Port;
		}

		// Sends the message every timeout milliseconds to broadcastPort at the configured address (no network-wide broadcast).
		public static bool StartBroadcastDiscovery(int hostId, int broadcastPort, int key, int version, int subversion, byte[] buffer, int size, int timeout, out byte error)
		{
			var h = Host(hostId, out error);
			if (h == null || broadcastTimer != null) { if (h != null) error = (byte)NetworkError.WrongOperation; return false; }
			var p = new byte[13 + size];
			p[0] = NetworkHost.Broadcast;
			BitConverter.GetBytes(key).CopyTo(p, 1); BitConverter.GetBytes(version).CopyTo(p, 5); BitConverter.GetBytes(subversion).CopyTo(p, 9);
			Array.Copy(buffer, 0, p, 13, size);
			var to = new IPEndPoint(Address, broadcastPort);
			broadcastHostId = hostId;
			broadcastTimer = new Timer(_ => h.SendRaw(to, p), null, 0, Math.Max(10, timeout));
			return true;
		}
		public static void StopBroadcastDiscovery()
		{
			broadcastTimer?.Dispose();
			broadcastTimer = null;
			broadcastHostId = -1;
		}
		public static void SetBroadcastCredentials(int hostId, int key, int version, int subversion, out byte error)
		{
			var h = Host(hostId, out error);
			if (h == null) return;
			h.broadcastKey = key; h.broadcastVersion = version; h.broadcastSubVersion = subversion;
		}
		public static void GetBroadcastConnectionMessage(int hostId, byte[] buffer, int bufferSize, out int receivedSize, out byte error)
		{
			receivedSize = 0;
			var h = Host(hostId, out error);
			if (h == null) return;
			receivedSize = h.lastBroadcast.Length;
			if (receivedSize > bufferSize) { error = (byte)NetworkError.MessageToLong; return; }
			Array.Copy(h.lastBroadcast, buffer, receivedSize);
		}
		public static void GetBroadcastConnectionInfo(int hostId, out string address, out int port, out byte error)
		{
			address = ""; port = 0;
			var h = Host(hostId, out error);
			if (h?.lastBroadcastFrom == null) return;
			address = h.lastBroadcastFrom.Address.ToString(); port = h.lastBroadcastFrom.Port;
		}

		// Relay connections need the matchmaking relay server, which cannot be reached here: they fail with Timeout.
		public static void ConnectAsNetworkHost(int hostId, string address, int port, NetworkID network, SourceID source, NodeID node, out byte error)
		{
			Host(hostId, out error);
			if (error == (byte)NetworkError.Ok) error = (byte)NetworkError.Timeout;
		}
		public static int ConnectToNetworkPeer(int hostId, string address, int port, int exceptionConnectionId, int relaySlotId, NetworkID network, SourceID source, NodeID node, out byte error)
		{
			Host(hostId, out error);
			if (error == (byte)NetworkError.Ok) error = (byte)NetworkError.Timeout;
			return 0;
		}
	}
}
