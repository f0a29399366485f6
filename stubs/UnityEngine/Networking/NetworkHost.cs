// Stand-in for the Unity engine: one UDP transport host (socket, connections, reliable channels) behind NetworkTransport.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace UnityEngine.Networking
{
	internal sealed class NetworkHost
	{
		internal const byte ConnReq = 1, ConnAck = 2, Disc = 3, Data = 4, Ack = 5, Broadcast = 6, Beat = 7;
		const long ResendMs = 200, RetryConnectMs = 500, BeatMs = 500;
		static readonly Stopwatch clock = Stopwatch.StartNew();
		internal static long Now => clock.ElapsedMilliseconds;

		internal sealed class Connection
		{
			public int id;
			public IPEndPoint remote;
			public bool connected;
			public long lastRecv, lastSend, started;
			public readonly uint[] nextSendSeq = new uint[256], nextRecvSeq = new uint[256];
			public readonly Dictionary<uint, byte[]>[] pendingIn = new Dictionary<uint, byte[]>[256];
			public readonly List<(byte channel, uint seq, byte[] packet, long sent)> unacked = new List<(byte, uint, byte[], long)>();
		}
		internal struct Event { public NetworkEventType type; public int connectionId, channelId; public byte[] data; public IPEndPoint from; public byte error; }

		readonly Socket socket;
		readonly HostTopology topology;
		readonly Dictionary<int, Connection> byId = new Dictionary<int, Connection>();
		readonly Dictionary<string, Connection> byEndPoint = new Dictionary<string, Connection>();
		readonly Queue<Event> events = new Queue<Event>();
		readonly byte[] recv = new byte[65536];
		int nextId = 1;
		internal int broadcastKey = -1, broadcastVersion, broadcastSubVersion;
		internal byte[] lastBroadcast = new byte[0];
		internal IPEndPoint lastBroadcastFrom;

		internal NetworkHost(HostTopology topology, IPAddress address, int port)
		{
			this.topology = topology;
			socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
			socket.Bind(new IPEndPoint(address, port));
			socket.Blocking = false;
		}
		internal int Port => ((IPEndPoint)socket.LocalEndPoint).Port;
		internal void Close() { foreach (var c in byId.Values) SendRaw(c.remote, new[] { Disc }); socket.Close(); }
		internal void SendRaw(EndPoint to, byte[] packet) { try { lock (socket) socket.SendTo(packet, to); } catch (SocketException) { } catch (ObjectDisposedException) { } }
		internal Connection Get(int id) => byId.TryGetValue(id, out var c) ? c : null;
		/// <summary>
		/// Every channel counted reliable here, QosType.Reliable included, delivers in send order,
		/// unlike Unity, where Reliable guarantees delivery but not order.
		/// </summary>
		bool Reliable(int channel) => channel < topology.DefaultConfig.ChannelCount && topology.DefaultConfig.GetChannel((byte)channel) >= QosType.Reliable && topology.DefaultConfig.GetChannel((byte)channel) != QosType.StateUpdate;

		Connection Add(IPEndPoint remote)
		{
			var c = new Connection { id = nextId++, remote = remote, lastRecv = Now, started = Now };
			byId[c.id] = c; byEndPoint[remote.ToString()] = c;
			return c;
		}
		void Remove(Connection c) { byId.Remove(c.id); byEndPoint.Remove(c.remote.ToString()); }

		internal int Connect(IPEndPoint remote)
		{
			if (byEndPoint.TryGetValue(remote.ToString(), out var old)) return old.id;
			var c = Add(remote);
			c.lastSend = Now;
			SendRaw(remote, new[] { ConnReq });
			return c.id;
		}
		internal bool Disconnect(int id)
		{
			var c = Get(id);
			if (c == null) return false;
			SendRaw(c.remote, new[] { Disc });
			Remove(c);
			return true;
		}
		/// <summary>
		/// No channel check is made: an id past the config's channels goes out unreliable, where
		/// Unity answers WrongChannel.
		/// </summary>
		internal bool Send(int id, int channel, byte[] buffer, int size)
		{
			var c = Get(id);
			if (c == null) return false;
			var p = new byte[6 + size];
			p[0] = Data; p[1] = (byte)channel;
			uint seq = Reliable(channel) ? c.nextSendSeq[channel]++ : 0;
			BitConverter.GetBytes(seq).CopyTo(p, 2);
			Array.Copy(buffer, 0, p, 6, size);
			if (Reliable(channel)) c.unacked.Add(((byte)channel, seq, p, Now));
			if (c.connected) { SendRaw(c.remote, p); c.lastSend = Now; }
			return true;
		}

		// Reads every waiting datagram, resends what is unacknowledged, keeps connections alive and times out silent ones.
		internal void Pump()
		{
			while (true)
			{
				EndPoint from = new IPEndPoint(IPAddress.Any, 0);
				int n;
				try { if (socket.Available <= 0) break; n = socket.ReceiveFrom(recv, ref from); }
				catch (SocketException) { continue; }
				catch (ObjectDisposedException) { return; }
				if (n > 0) Handle((IPEndPoint)from, n);
			}
			long now = Now;
			foreach (var c in new List<Connection>(byId.Values))
			{
				uint timeout = topology.DefaultConfig.DisconnectTimeout;
				if (!c.connected)
				{
					if (now - c.started > Math.Max(timeout, topology.DefaultConfig.ConnectTimeout * 5)) { Remove(c); events.Enqueue(new Event { type = NetworkEventType.DisconnectEvent, connectionId = c.id, error = (byte)NetworkError.Timeout }); }
					else if (now - c.lastSend >= RetryConnectMs) { c.lastSend = now; SendRaw(c.remote, new[] { ConnReq }); }
					continue;
				}
				if (now - c.lastRecv > timeout) { Remove(c); events.Enqueue(new Event { type = NetworkEventType.DisconnectEvent, connectionId = c.id, error = (byte)NetworkError.Timeout }); continue; }
				for (int i = 0; i < c.unacked.Count; i++)
				{
					var u = c.unacked[i];
					if (now - u.sent >= ResendMs) { SendRaw(c.remote, u.packet); c.unacked[i] = (u.channel, u.seq, u.packet, now); c.lastSend = now; }
				}
				if (now - c.lastSend >= BeatMs) { c.lastSend = now; SendRaw(c.remote, new[] { Beat }); }
			}
		}

		void Handle(IPEndPoint from, int n)
		{
			byEndPoint.TryGetValue(from.ToString(), out var c);
			if (c != null) c.lastRecv = Now;
			switch (recv[0])
			{
				case ConnReq:
					if (c == null)
					{
						if (byId.Count >= topology.MaxDefaultConnections) return;
						c = Add(from);
					}
					SendRaw(from, new[] { ConnAck });
					if (!c.connected) Connected(c);
					break;
				case ConnAck:
					if (c != null && !c.connected) Connected(c);
					break;
				case Disc:
					if (c != null) { Remove(c); events.Enqueue(new Event { type = NetworkEventType.DisconnectEvent, connectionId = c.id }); }
					break;
				case Data:
					if (c == null || !c.connected || n < 6) return;
					byte ch = recv[1];
					uint seq = BitConverter.ToUInt32(recv, 2);
					var payload = new byte[n - 6];
					Array.Copy(recv, 6, payload, 0, payload.Length);
					if (!Reliable(ch)) { Deliver(c, ch, payload); return; }
					var ack = new byte[6]; ack[0] = Ack; ack[1] = ch; BitConverter.GetBytes(seq).CopyTo(ack, 2);
					SendRaw(from, ack);
					if (seq < c.nextRecvSeq[ch]) return;
					var pend = c.pendingIn[ch] ?? (c.pendingIn[ch] = new Dictionary<uint, byte[]>());
					pend[seq] = payload;
					while (pend.TryGetValue(c.nextRecvSeq[ch], out var next)) { pend.Remove(c.nextRecvSeq[ch]); c.nextRecvSeq[ch]++; Deliver(c, ch, next); }
					break;
				case Ack:
					if (c == null || n < 6) return;
					byte ach = recv[1]; uint aseq = BitConverter.ToUInt32(recv, 2);
					c.unacked.RemoveAll(u => u.channel == ach && u.seq == aseq);
					break;
				case Broadcast:
					if (broadcastKey < 0 || n < 13) return;
					if (BitConverter.ToInt32(recv, 1) != broadcastKey || BitConverter.ToInt32(recv, 5) != broadcastVersion || BitConverter.ToInt32(recv, 9) != broadcastSubVersion) return;
					var msg = new byte[n - 13];
					Array.Copy(recv, 13, msg, 0, msg.Length);
					events.Enqueue(new Event { type = NetworkEventType.BroadcastEvent, data = msg, from = from });
					break;
			}
		}
		void Connected(Connection c)
		{
			c.connected = true; c.lastRecv = Now;
			events.Enqueue(new Event { type = NetworkEventType.ConnectEvent, connectionId = c.id });
			foreach (var u in c.unacked) SendRaw(c.remote, u.packet);
		}
		void Deliver(Connection c, int channel, byte[] data) { events.Enqueue(new Event { type = NetworkEventType.DataEvent, connectionId = c.id, channelId = channel, data = data }); }
		internal bool TryDequeue(out Event e) { if (events.Count > 0) { e = events.Dequeue(); return true; } e = default; return false; }
	}
}
