/*
 * Declares the peer networking contract. Message types are registered by name with a channel and a
 * handler, and each send names one of those types. Sends go to one peer, to all, or to all others,
 * with a serializer that writes the body. Peer and server changes reach listeners through settable
 * Action properties.
 */
using System;
using System.Collections.Generic;
using System.IO;

// The address-independent face of ConnectionManager<TAddressInfo>.
public interface IConnectionManager
{
    PeerId LocalPeerId { get; }
    bool ConnectionsLocked { get; set; }

    Action LocalPeerIdRecieved { get; set; }
    Action<PeerId> PeerDisconnectedFromServer { get; set; }
    Action<DisconnectReason> DisconnectedFromServer { get; set; }
    Action<PeerId> ServerChanged { get; set; }
    Action<PeerId> PeerDisconnected { get; set; }

    /// <summary>
    /// The handler gets two PeerIds and a reader over the body; the returned type is what the send
    /// methods take.
    /// </summary>
    NetworkMessageType RegisterMessageType(string name, NetworkChannelType channelType, Action<PeerId, PeerId, BinaryReader> handleMessage);
    void Disconnect();
    void Update();
    IEnumerable<PeerInfo> ValidPeersIncludingLocal { get; }
    IEnumerable<PeerInfo> ValidPeers { get; }
    /// <summary>
    /// messageSerializer is optional and null by default here and in both other send methods.
    /// </summary>
    void SendMessage(NetworkMessageType messageType, PeerId targetPeerId, Action<BinaryWriter> messageSerializer = null);
    void SendMessageToAll(NetworkMessageType messageType, Action<BinaryWriter> messageSerializer = null);
    void SendMessageToAllOthers(NetworkMessageType messageType, Action<BinaryWriter> messageSerializer = null);
    void SendDisconnectMessage(PeerId target, DisconnectReason disconnectReason);
    void ChangeServer(PeerId newServer);
}
