/*
 * Runs a peer network of up to eight slots (one Server slot, Peer1 to Peer7) over Unity's
 * NetworkTransport, with slots kept in a fixed array indexed by PeerId. Each Update first closes
 * connections whose grace period has ended, then drains transport events in PollNetwork, and every
 * two seconds pings the other peers. Each datagram carries a three-byte header (sender, target,
 * message id) that routes it to a registered handler or, on the server, forwards it to another
 * peer. Outgoing payloads are written once into a shared stream by EncodeMessage and then copied
 * per recipient, so encoding and sending must run back to back. The server broadcasts the peer
 * list whenever membership changes; clients use it to learn their own id, to open direct links to
 * other clients and to take over as server in ChangeServer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;

public abstract class ConnectionManager<TAddressInfo> : IConnectionManager
{
    /// <summary>
    /// Sizes the receive and send buffers and the payload stream's initial capacity; an outgoing
    /// payload must leave room for the three header bytes in sendBuffer.
    /// </summary>
    private const int BufferSize = 1500;
    private readonly ConnectionConfig connectionConfig;
    private readonly HostTopology hostTopology;
    private readonly int reliableChannelId;
    private readonly int unreliableChannelId;
    protected int hostId = -1;
    /// <summary>
    /// A null entry marks an unused slot; code indexes the array by casting PeerId values from
    /// Server through Peer7.
    /// </summary>
    protected readonly Peer[] peers = new Peer[8];

    /// <summary>
    /// Stays Invalid until AddServerPeer() makes this process the server or a client receives its
    /// first peer list.
    /// </summary>
    private PeerId localPeerId = PeerId.Invalid;
    private readonly byte[] recBuffer;
    private readonly byte[] sendBuffer;
    /// <summary>
    /// Connections that are kept open for a grace period so a disconnect message can still be
    /// delivered before the transport link is dropped.
    /// </summary>
    private List<DecayingConnection> decayingConnections = new List<DecayingConnection>();
    /// <summary>
    /// The list index is the message id byte on the wire, so every peer must register the same
    /// types in the same order for ids to agree.
    /// </summary>
    private readonly List<NetworkMessageType> messageTypes = new List<NetworkMessageType>();

    protected ConnectionManager()
    {
        recBuffer = new byte[BufferSize];
        sendBuffer = new byte[BufferSize];
        // DisconnectTimeout is in milliseconds and is also reused by AddDecayingConnection as the
        // grace period, 20000 * 0.001 = 20 seconds.
        connectionConfig = new ConnectionConfig { SendDelay = 0, DisconnectTimeout = 20000, NetworkDropThreshold = 90 };
        reliableChannelId = connectionConfig.AddChannel(QosType.ReliableSequenced);
        unreliableChannelId = connectionConfig.AddChannel(QosType.Unreliable);
        hostTopology = new HostTopology(connectionConfig, 10);
        // The four built-in types take the first four ids, so types registered later by subclasses
        // or callers follow them.
        peerListMessage = RegisterMessageType("PeerList", NetworkChannelType.ReliableSequenced, HandlePeerListMessage);
        disconnectMessage = RegisterMessageType("Disconnect", NetworkChannelType.ReliableSequenced, HandleDisconnectMessage);
        pingMessage = RegisterMessageType("Ping", NetworkChannelType.Unreliable, HandlePingMessage);
        pongMessage = RegisterMessageType("Pong", NetworkChannelType.Unreliable, HandlePongMessage);
        // A single stream backs both the writer and the reader, which lets local delivery read the
        // bytes just encoded without copying them.
        messagePayloadBuffer = new MemoryStream(BufferSize);
        messagePayloadWriter = new BinaryWriter(messagePayloadBuffer, Encoding.UTF8);
        messagePayloadReader = new BinaryReader(messagePayloadBuffer, Encoding.UTF8);
    }

    public PeerId LocalPeerId { get { return localPeerId; } }
    public bool ConnectionsLocked { get; set; }

    public Action LocalPeerIdRecieved { get; set; }
    public Action<PeerId> PeerDisconnectedFromServer { get; set; }
    public Action<DisconnectReason> DisconnectedFromServer { get; set; }
    public Action<PeerId> ServerChanged { get; set; }
    public Action<PeerId> PeerDisconnected { get; set; }

    public virtual MatchInfo GetRelayInfo()
    {
        return null;
    }

    public NetworkMessageType RegisterMessageType(string name, NetworkChannelType channelType, Action<PeerId, PeerId, BinaryReader> handleMessage)
    {
        // The id is the type's position in messageTypes, which OnDataEvent uses directly as an
        // index.
        var messageType = new NetworkMessageType
        {
            messageId = (byte)messageTypes.Count,
            name = name,
            channelType = channelType,
            handleMessage = handleMessage
        };
        messageTypes.Add(messageType);
        return messageType;
    }

    public void Disconnect()
    {
        // Covers the Server slot too, so a local server peer is cleared as well.
        for (var i = PeerId.Server; i <= PeerId.Peer7; i++)
        {
            DisconnectFromPeer(i);
            peers[(int)i] = null;
        }
        if (hostId != -1)
        {
            var success = NetworkTransport.RemoveHost(hostId);
            Debug.Log("RemoveHost, hostId: " + hostId + " " + success);
        }
        // With hostId at -1, PollNetwork returns at once until InitNetwork runs again.
        hostId = -1;
    }

    private void DisconnectFromPeer(PeerId peerId)
    {
        // Relies on the enum order: states at or above Connecting are treated as holding a live
        // transport connection id.
        if (peers[(int)peerId] != null && peers[(int)peerId].connectionState >= PeerInfo.ConnectionState.Connecting)
        {
            byte error;
            NetworkTransport.Disconnect(hostId, peers[(int)peerId].connectionId, out error);
            peers[(int)peerId].connectionId = -1;
            peers[(int)peerId].connectionState = PeerInfo.ConnectionState.Disconnected;
        }
    }

    protected void InitNetwork(int port = 0)
    {
        // Port 0 lets the transport choose a port; the LAN server passes its fixed port instead.
        hostId = port != 0 ? NetworkTransport.AddHost(hostTopology, port) : NetworkTransport.AddHost(hostTopology);
        Debug.Log("InitNetwork, hostId: " + hostId);
    }

    protected void AddServerPeer()
    {
        // Makes this process the server, with itself as the local peer in the Server slot.
        peers[(int)PeerId.Server] = new Peer { peerId = PeerId.Server, connectionState = PeerInfo.ConnectionState.Local };
        localPeerId = PeerId.Server;
    }

    protected void AddServerPeer(TAddressInfo addressInfo)
    {
        // Records a remote server to connect to; localPeerId stays Invalid until that server's
        // first peer list arrives.
        peers[(int)PeerId.Server] = new Peer { peerId = PeerId.Server, addressInfo = addressInfo };
    }

    /// <summary>
    /// Returns the lowest free slot from Peer1 upward, or null when all seven are taken, which
    /// OnPeerConnectedOnServer reports as ServerFull.
    /// </summary>
    private Peer AllocateNewPeer()
    {
        for (var peerId = PeerId.Peer1; peerId <= PeerId.Peer7; peerId++)
        {
            if (peers[(int)peerId] == null)
            {
                var peer = new Peer();
                peers[(int)peerId] = peer;
                peer.peerId = peerId;
                return peer;
            }
        }
        return null;
    }

    /// <summary>
    /// Matches an incoming connection to a known client slot by the subclass's address comparison;
    /// the Server slot is not searched.
    /// </summary>
    private Peer IdentifyPeer(TAddressInfo addressInfo)
    {
        for (var peerId = PeerId.Peer1; peerId <= PeerId.Peer7; peerId++)
        {
            if (peers[(int)peerId] != null && Equals(peers[(int)peerId].addressInfo, addressInfo))
                return peers[(int)peerId];
        }
        return null;
    }

    protected abstract void ConnectToPeer(Peer peer);
    protected abstract TAddressInfo GetAddressInfo(int connectionId);
    protected abstract bool Equals(TAddressInfo addr1, TAddressInfo addr2);
    protected abstract void WriteAddressInfo(BinaryWriter writer, TAddressInfo addr);
    protected abstract TAddressInfo ReadAddressInfo(BinaryReader reader);

    public virtual void Update()
    {
        UpdateDecayingConnections();
        PollNetwork();

        // Two seconds of real time between ping rounds; pong replies turn the elapsed time into
        // each peer's pingTime.
        if (Time.realtimeSinceStartup > this.lastTimePingMessageSent + 2f)
        {
            SendPingMessageToAll();
        }
    }

    private void PollNetwork()
    {
        while (true)
        {
            // Checked on each pass because handling one event, such as a disconnect message that
            // calls Disconnect, can remove the host while the queue is still being drained.
            if (hostId == -1) return;
            int connectionId;
            int channelId;
            int dataSize;
            byte error;
            NetworkEventType recNetworkEvent = NetworkTransport.ReceiveFromHost(hostId, out connectionId, out channelId, recBuffer, BufferSize, out dataSize, out error);
            if (recNetworkEvent == NetworkEventType.Nothing) break;
            // Null when the connection id belongs to no slot yet.
            var peer = peers.FirstOrDefault(p => p != null && p.connectionId == connectionId);
            switch (recNetworkEvent)
            {
                case NetworkEventType.ConnectEvent:
                    // A known slot means a Connect started by ConnectToPeer has completed.
                    if (peer != null)
                    {
                        peer.connectionState = PeerInfo.ConnectionState.Connected;
                        break;
                    }
                    // An unknown inbound connection gets a new slot on the server; on a client it
                    // can only be another client from the peer list linking directly.
                    if (localPeerId == PeerId.Server)
                        OnPeerConnectedOnServer(connectionId);
                    else
                        TryToIdentifyConnection(connectionId);
                    break;

                case NetworkEventType.DisconnectEvent:
                    if (peer != null)
                    {
                        peer.connectionId = -1;
                        peer.connectionState = PeerInfo.ConnectionState.Disconnected;
                        OnDisconnect(peer);
                    }
                    break;

                case NetworkEventType.DataEvent:
                    // On a client, data can arrive from a connection not yet mapped to a slot, so
                    // the sender is identified by its address.
                    if (peer == null && localPeerId != PeerId.Server)
                        peer = TryToIdentifyConnection(connectionId);
                    // Data from the server is accepted whatever its sender byte, since the server
                    // forwards other peers' messages; from a direct peer the first header byte
                    // must equal that peer's own slot.
                    if (peer != null && (peer.peerId == PeerId.Server || (PeerId)recBuffer[0] == peer.peerId))
                        OnDataEvent(channelId, dataSize);
                    break;
            }
        }
    }

    public PeerInfo GetPeer(PeerId peerId)
    {
        return peers[(int)peerId];
    }

    // Not the same as ValidPeers, since for the client ValidPeers does not contain local peer
    public IEnumerable<PeerInfo> ValidPeersIncludingLocal
    {
        get
        {
            if (localPeerId == PeerId.Invalid)
                yield break;
            for (var peerId = PeerId.Server; peerId <= PeerId.Peer7; peerId++)
            {
                if (peers[(int)peerId] == null)
                    continue;
                // On a client, every listed peer counts as reachable while the server link is up,
                // because the server can forward to it.
                if (peerId == localPeerId || peers[(int)peerId].connectionState == PeerInfo.ConnectionState.Connected || peers[(int)PeerId.Server].connectionState == PeerInfo.ConnectionState.Connected)
                    yield return peers[(int)peerId];
            }
        }
    }

    public IEnumerable<PeerInfo> ValidPeers
    {
        get
        {
            if (localPeerId == PeerId.Invalid)
                yield break;
            for (var peerId = PeerId.Server; peerId <= PeerId.Peer7; peerId++)
            {
                if (peerId == localPeerId || peers[(int)peerId] == null) // Except local player!
                    continue;
                // Same reachability rule as ValidPeersIncludingLocal: a direct connection, or a
                // connected server to forward through.
                if (peers[(int)peerId].connectionState == PeerInfo.ConnectionState.Connected || peers[(int)PeerId.Server].connectionState == PeerInfo.ConnectionState.Connected)
                    yield return peers[(int)peerId];
            }
        }
    }

    /// <summary>
    /// Prefers a direct connection and otherwise routes through the server, which forwards by the
    /// target byte; for example client Peer2 with no link to Peer3 sends on the server's connection
    /// id. -1 means there is no route.
    /// </summary>
    private int GetConnectionIdForPeerId(PeerId targetPeerId)
    {
        if (peers[(int)targetPeerId].connectionState == PeerInfo.ConnectionState.Connected)
            return peers[(int)targetPeerId].connectionId;
        if (peers[(int)PeerId.Server].connectionState == PeerInfo.ConnectionState.Connected)
            return peers[(int)PeerId.Server].connectionId;
        Debug.LogError("Cannot send message to player: " + targetPeerId);
        return -1;
    }

    public void SendMessage(NetworkMessageType messageType, PeerId targetPeerId, Action<BinaryWriter> messageSerializer = null)
    {
        EncodeMessage(messageSerializer);
        // A message addressed to this process is handed to its handler in-process and never
        // reaches the transport.
        if (targetPeerId == localPeerId)
            SendMessageLocal(messageType);
        else
            SendMessage(messageType, GetConnectionIdForPeerId(targetPeerId), targetPeerId);
    }

    public void SendMessageToAll(NetworkMessageType messageType, Action<BinaryWriter> messageSerializer = null)
    {
        EncodeMessage(messageSerializer);
        // Local delivery runs first and rewinds the shared stream, so the remote copies that
        // follow still see the whole payload.
        SendMessageLocal(messageType);
        foreach (var peerInfo in ValidPeers)
        {
            SendMessage(messageType, GetConnectionIdForPeerId(peerInfo.peerId), peerInfo.peerId);
        }
    }

    public void SendMessageToAllOthers(NetworkMessageType messageType, Action<BinaryWriter> messageSerializer = null)
    {
        EncodeMessage(messageSerializer);
        foreach (var peerInfo in ValidPeers)
        {
            SendMessage(messageType, GetConnectionIdForPeerId(peerInfo.peerId), peerInfo.peerId);
        }
    }

    private void EncodeMessage(Action<BinaryWriter> messageSerializer)
    {
        // Truncating also resets the position, so each message starts from an empty payload;
        // Length afterwards is the payload size that SendMessage copies.
        messagePayloadBuffer.SetLength(0);
        if (messageSerializer != null)
            messageSerializer(messagePayloadWriter);
        messagePayloadWriter.Flush();
        // Rewinding lets SendMessageLocal hand the reader the payload from its first byte.
        messagePayloadWriter.Seek(0, SeekOrigin.Begin);
    }

    // Special case for sending to local peer to avoid messing up our message buffer
    private void SendMessageLocal(NetworkMessageType messageType)
    {
        // Local delivery passes localPeerId as both source and target.
        messageTypes[messageType.messageId].handleMessage(localPeerId, localPeerId, messagePayloadReader);
        messagePayloadBuffer.Seek(0, SeekOrigin.Begin);
    }

    private void SendMessage(NetworkMessageType messageType, int connectionId, PeerId targetPeerId)
    {
        // -1 from GetConnectionIdForPeerId means no route, so the message is dropped here.
        if (connectionId < 0) return;

        // Header layout: byte 0 sender, byte 1 target, byte 2 message id, payload from byte 3; a
        // 10-byte payload is sent as 13 bytes.
        sendBuffer[0] = (byte)localPeerId;
        sendBuffer[1] = (byte)targetPeerId;
        sendBuffer[2] = messageType.messageId;
        var dataSize = (int)messagePayloadBuffer.Length;
        if (dataSize > 0)
        {
            // GetBuffer exposes the stream's whole backing array, so only the first Length bytes
            // are copied.
            Array.Copy(messagePayloadBuffer.GetBuffer(), 0, sendBuffer, 3, dataSize);
        }

        var channelId = reliableChannelId;
        if (messageType.channelType == NetworkChannelType.Unreliable)
        {
            channelId = unreliableChannelId;
        }

        byte error;
        NetworkTransport.Send(hostId, connectionId, channelId, sendBuffer, dataSize + 3, out error);
    }

    private void SendPeerListMessageToAll()
    {
        // The list holds exactly seven entries, Peer1 to Peer7, each a bool followed by an address
        // only when the slot is used; the Server slot is not included.
        SendMessageToAllOthers(peerListMessage, writer =>
        {
            for (var i = PeerId.Peer1; i <= PeerId.Peer7; i++)
            {
                if (peers[(int)i] != null)
                {
                    writer.Write(true);
                    WriteAddressInfo(writer, peers[(int)i].addressInfo);
                }
                else
                {
                    writer.Write(false);
                }
            }
        });
    }

    private void HandlePeerListMessage(PeerId source, PeerId target, BinaryReader reader)
    {
        if (source != PeerId.Server) // local client connects to a new host on peer list
            ChangeServer(source);

        // A client's first peer list assigns its own id from the message's target byte.
        if (localPeerId == PeerId.Invalid)
        {
            localPeerId = target;
            ((IConnectionManager)this).LocalPeerIdRecieved();
        }

        for (var i = PeerId.Peer1; i <= PeerId.Peer7; i++)
        {
            // Reading of bool part of peerlist message
            bool hasPeerId = reader.ReadBoolean();
            if (hasPeerId)
            {
                // A new slot starts Disconnected, or Local when it is this process's own id; the
                // address is overwritten on every list.
                if (peers[(int)i] == null)
                {
                    peers[(int)i] = new Peer
                    {
                        peerId = i,
                        connectionState = (i == localPeerId) ? PeerInfo.ConnectionState.Local : PeerInfo.ConnectionState.Disconnected
                    };
                }

                peers[(int)i].addressInfo = ReadAddressInfo(reader);
            }
            else
            {
                // A slot missing from the list but still known locally means that peer has left,
                // so it is closed and cleared.
                if (peers[(int)i] != null)
                {
                    ((IConnectionManager)this).PeerDisconnectedFromServer(i);
                    DisconnectFromPeer(i);
                    peers[(int)i] = null;
                }
            }
        }

        // Only the lower-numbered side dials, so each pair of clients opens a single direct link:
        // Peer1 connects to Peer2 and Peer3, while Peer3 waits for both.
        foreach (var peerInfo in ValidPeers)
        {
            if (peerInfo.peerId > localPeerId && peerInfo.connectionState == PeerInfo.ConnectionState.Disconnected)
                ConnectToPeer((Peer)peerInfo);
        }
    }

    private void AddDecayingConnection(int connectionId)
    {
        // The connection closes DisconnectTimeout after now, 20 seconds with the configured 20000
        // ms.
        decayingConnections.Add(new DecayingConnection
        {
            connectionId = connectionId,
            expirationTime = Time.realtimeSinceStartup + connectionConfig.DisconnectTimeout * 0.001f
        });
    }

    private void UpdateDecayingConnections()
    {
        // Expired entries are disconnected at the transport and removed in the same pass; entries
        // not yet due stay in the list.
        decayingConnections.RemoveAll(d =>
        {
            if (Time.realtimeSinceStartup > d.expirationTime)
            {
                byte error;
                NetworkTransport.Disconnect(hostId, d.connectionId, out error);
                return true;
            }
            return false;
        });
    }

    public void SendDisconnectMessage(PeerId target, DisconnectReason disconnectReason)
    {
        // The reason byte is sent before the connection id is read and the slot cleared; clearing
        // first would lose the id needed for the delayed close.
        SendMessage(disconnectMessage, target, writer => writer.Write((byte)disconnectReason));
        AddDecayingConnection(peers[(int)target].connectionId);
        peers[(int)target] = null;
        // Only the server rebroadcasts the list, so other clients drop the removed peer as well.
        if (localPeerId == PeerId.Server)
        {
            SendPeerListMessageToAll();
            ((IConnectionManager)this).PeerDisconnectedFromServer(target);
        }
    }

    private void HandleDisconnectMessage(PeerId source, PeerId target, BinaryReader reader)
    {
        // Any disconnect message tears down the whole network here before listeners are told why.
        var disconnectReason = (DisconnectReason)reader.ReadByte();
        Disconnect();
        ((IConnectionManager)this).DisconnectedFromServer(disconnectReason);
    }

    private void OnPeerConnectedOnServer(int connectionId)
    {
        // While connections are locked no slot is given out, even if one is free.
        var newPeer = ConnectionsLocked ? null : AllocateNewPeer();
        if (newPeer != null)
        {
            newPeer.addressInfo = GetAddressInfo(connectionId);
            newPeer.connectionId = connectionId;
            newPeer.connectionState = PeerInfo.ConnectionState.Connected;
            // The broadcast reaches the new peer too, which learns its id from the target byte.
            SendPeerListMessageToAll();
        }
        else
        {
            // Disconnect this extra connection after a delay. This would be better to
            // do immediately, but we need time to send the disconnect message.
            var disconnectReason = ConnectionsLocked ? DisconnectReason.ConnectionsLocked : DisconnectReason.ServerFull;
            // The connection has no slot, so the payload is encoded and sent by connection id,
            // with Invalid as the target.
            this.EncodeMessage(writer => writer.Write((byte)disconnectReason));
            SendMessage(disconnectMessage, connectionId, PeerId.Invalid);
            AddDecayingConnection(connectionId);
        }
    }

    /// <summary>
    /// Used when a connection arrives that the local client did not open, either as a new
    /// connection or as data from an unmapped connection id.
    /// </summary>
    private Peer TryToIdentifyConnection(int connectionId)
    {
        var address = GetAddressInfo(connectionId);
        var peer = IdentifyPeer(address);
        if (peer == null)
            return null;
        peer.connectionId = connectionId;
        peer.connectionState = PeerInfo.ConnectionState.Connected;
        return peer;
    }

    private void OnDisconnect(Peer peer)
    {
        // The server frees the slot and rebroadcasts; a client keeps the slot and only reports
        // whether the server or another peer was lost.
        if (localPeerId == PeerId.Server)
        {
            peers[(int)peer.peerId] = null;
            SendPeerListMessageToAll();
            ((IConnectionManager)this).PeerDisconnectedFromServer(peer.peerId);
        }
        else
        {
            if (peer.peerId == PeerId.Server)
            {
                ((IConnectionManager)this).DisconnectedFromServer(DisconnectReason.ConnectionLost);
            }
            else
            {
                ((IConnectionManager)this).PeerDisconnected(peer.peerId);
            }
        }
    }

    private void OnDataEvent(int channelId, int dataSize)
    {
        // Fewer than three bytes cannot hold the header.
        if (dataSize < 3 || dataSize > recBuffer.Length)
            return;
        using (var mem = new MemoryStream(recBuffer, 0, dataSize))
        using (var reader = new BinaryReader(mem, Encoding.UTF8))
        {
            var senderId = (PeerId)reader.ReadByte();
            var targetPeerId = (PeerId)reader.ReadByte();
            var type = reader.ReadByte();
            // The sender byte is later used as an array index, so out-of-range values are dropped.
            if (senderId < PeerId.Server || (int)senderId >= peers.Length)
                return;
            if (type >= messageTypes.Count)
                return;
            // The server forwards messages addressed to another peer byte for byte on the same
            // channel, without handling them itself.
            if (localPeerId == PeerId.Server && targetPeerId != PeerId.Server)
            {
                // Forward the package to the target peer
                if (targetPeerId < PeerId.Server || (int)targetPeerId >= peers.Length)
                    return;
                if (peers[(int)targetPeerId] == null || peers[(int)targetPeerId].connectionState != PeerInfo.ConnectionState.Connected)
                    return;
                var connectionId = peers[(int)targetPeerId].connectionId;
                byte error;
                NetworkTransport.Send(hostId, connectionId, channelId, recBuffer, dataSize, out error);
            }
            else
            {
                // The reader sits just past the header, so handlers read only the payload.
                messageTypes[type].handleMessage(senderId, targetPeerId, reader);
            }
        }
    }

    public void ChangeServer(PeerId newServer)
    {
        // The Server slot and empty slots cannot be promoted.
        if (newServer == PeerId.Server || peers[(int)newServer] == null)
        {
            Debug.LogError("ConnectionManager.ChangeServer: New server is invalid: " + newServer);
            return;
        }
        Debug.Log("ConnectionManager.ChangeServer: " + newServer);
        if (peers[(int)PeerId.Server] != null)
        {
            DisconnectFromPeer(PeerId.Server); // Disconnect from old server
            peers[(int)PeerId.Server] = null;
        }
        // The promoted peer's object moves into the Server slot and is renumbered, and its old
        // slot is freed.
        peers[(int)PeerId.Server] = peers[(int)newServer]; // Make the designated client the new server
        peers[(int)PeerId.Server].peerId = PeerId.Server;
        peers[(int)newServer] = null;
        if (localPeerId == newServer) // The local client will become the new host server
        {
            // Configure as server
            for (var i = PeerId.Peer1; i <= PeerId.Peer7; i++)
            {
                if (peers[(int)i] != null && peers[(int)i].connectionState != PeerInfo.ConnectionState.Connected)
                {
                    peers[(int)i] = null;
                    ((IConnectionManager)this).PeerDisconnectedFromServer(i);
                }
            }
            // Sent before localPeerId changes, so the header still carries the old client id;
            // receivers see a non-Server source and run ChangeServer themselves.
            SendPeerListMessageToAll();
            localPeerId = PeerId.Server;
        }
        ((IConnectionManager)this).ServerChanged(newServer);
    }

    // Ping messages
    private float lastTimePingMessageSent;
    private readonly NetworkMessageType peerListMessage;
    private readonly BinaryReader messagePayloadReader;
    private readonly BinaryWriter messagePayloadWriter;
    private readonly MemoryStream messagePayloadBuffer;
    private readonly NetworkMessageType disconnectMessage;
    private readonly NetworkMessageType pingMessage;
    private readonly NetworkMessageType pongMessage;

    private void SendPingMessageToAll()
    {
        // One timestamp serves every pong from this round.
        this.lastTimePingMessageSent = Time.realtimeSinceStartup;
        SendMessageToAllOthers(pingMessage);
    }

    private void HandlePingMessage(PeerId source, PeerId target, BinaryReader reader)
    {
        // Answers the ping straight back to its sender.
        SendMessage(pongMessage, source);
    }

    private void HandlePongMessage(PeerId source, PeerId target, BinaryReader reader)
    {
        if (source < PeerId.Server || (int)source >= peers.Length || peers[(int)source] == null)
        {
            Debug.LogError("Received pong from invalid peer " + source); return;
        }

        // Round trip in whole milliseconds since the last ping round; a pong 0.05 s later gives
        // 50.
        peers[(int)source].pingTime = (int)((Time.realtimeSinceStartup - lastTimePingMessageSent) * 1000);
    }

    /// <summary>
    /// Adds the transport connection id, -1 when there is none, and the subclass's address type to
    /// the shared peer state.
    /// </summary>
    protected class Peer : PeerInfo
    {
        public TAddressInfo addressInfo;
        public int connectionId = -1;
    }

    private class DecayingConnection
    {
        public int connectionId;
        public float expirationTime;
    }
}
