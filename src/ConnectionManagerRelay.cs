/*
 * Connects peers through a relay described by a MatchInfo, identifying each peer by its relay node
 * id stored as relaySlotId. The server registers as network host and clients dial slot 0; the base
 * class then handles peer lists and forwarding as usual. Every two seconds it also starts an ICMP
 * ping to the relay address, and once that ping completes it broadcasts the time with a separate
 * Ping message type, which receivers store as the sender's pingTime. MatchInfo converts Unity
 * matchmaking results into this program's own type.
 */
using System;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Networking.Types;

public class AddressInfoRelay
{
    public int relaySlotId = -1;
}

public class ConnectionManagerRelay : ConnectionManager<AddressInfoRelay>
{
    private MatchInfo relayInfo;
    private Ping ping;
    private float lastTimePingMessageSent;
    /// <summary>
    /// Registered after the base types, so this Ping gets an id of its own, separate from the base
    /// class's ping and pong messages.
    /// </summary>
    private readonly NetworkMessageType pingMessage;

    internal ConnectionManagerRelay()
    {
        pingMessage = RegisterMessageType("Ping", NetworkChannelType.Unreliable, HandlePingMessage);
    }

    public override MatchInfo GetRelayInfo()
    {
        return relayInfo;
    }

    public void StartServer(MatchInfo matchInfo)
    {
        relayInfo = matchInfo;
        InitNetwork();
        AddServerPeer();
        byte error;
        NetworkTransport.ConnectAsNetworkHost(hostId, matchInfo.address, matchInfo.port, matchInfo.networkId, Utility.GetSourceID(), matchInfo.nodeId, out error);
        Debug.Log(String.Format("ConnectAsNetworkHost, hostId: {0}, error: {1}",
            hostId, (NetworkError)error));
    }

    public void StartClient(MatchInfo matchInfo)
    {
        relayInfo = matchInfo;
        InitNetwork();
        // Slot 0 is the relay node id of the host.
        AddServerPeer(new AddressInfoRelay { relaySlotId = 0 });
        ConnectToPeer(peers[(int)PeerId.Server]);
    }

    protected override void ConnectToPeer(ConnectionManager<AddressInfoRelay>.Peer peer)
    {
        byte error;
        var connectionId = NetworkTransport.ConnectToNetworkPeer(hostId, relayInfo.address, relayInfo.port, 0, peer.addressInfo.relaySlotId, relayInfo.networkId, Utility.GetSourceID(), relayInfo.nodeId, out error);

        Debug.Log(String.Format("ConnectToNetworkPeer, hostId: {0}, connectionId: {1}, relaySlotId: {2} error: {3}",
            hostId, connectionId, peer.addressInfo.relaySlotId, (NetworkError)error));
        peer.connectionId = connectionId;
        peer.connectionState = PeerInfo.ConnectionState.Connecting;
    }

    protected override AddressInfoRelay GetAddressInfo(int connectionId)
    {
        string address;
        int port;
        NetworkID networkID;
        NodeID node;
        byte error;
        NetworkTransport.GetConnectionInfo(hostId, connectionId, out address, out port, out networkID, out node, out error);
        // The connection's node id serves as the address, so entries from the peer list can be
        // matched to incoming connections.
        return new AddressInfoRelay { relaySlotId = (int)node };
    }

    protected override bool Equals(AddressInfoRelay addr1, AddressInfoRelay addr2)
    {
        return addr1.relaySlotId == addr2.relaySlotId;
    }

    protected override void WriteAddressInfo(BinaryWriter writer, AddressInfoRelay addr)
    {
        writer.Write(addr.relaySlotId);
    }

    protected override AddressInfoRelay ReadAddressInfo(BinaryReader reader)
    {
        return new AddressInfoRelay { relaySlotId = reader.ReadInt32() };
    }

    public override void Update()
    {
        base.Update();
        UpdatePings();
    }

    private void UpdatePings()
    {
        if (LocalPeerId == PeerId.Invalid)
            return;
        // A finished ping is sent to everyone, including the local handler, so this peer's own
        // pingTime is also set.
        if (ping != null && ping.isDone)
        {
            SendMessageToAll(pingMessage, writer => writer.Write(ping.time));
            ping = null;
        }
        // A ping still running when the next one starts is replaced.
        if (Time.realtimeSinceStartup > this.lastTimePingMessageSent + 2f)
        {
            ping = new Ping(relayInfo.address);
            lastTimePingMessageSent = Time.realtimeSinceStartup;
        }
    }

    private void HandlePingMessage(PeerId source, PeerId target, BinaryReader reader)
    {
        if (peers[(int)source] == null)
            return; // This is a bug somewhere, but this avoids the exception for now

        // The payload is the int32 written from ping.time.
        peers[(int)source].pingTime = reader.ReadInt32();
    }
}

public class MatchInfo
{
    public string address;
    public int port;
    public NetworkID networkId;
    public NodeID nodeId;

    public static implicit operator MatchInfo(UnityEngine.Networking.Match.MatchInfo unityMatchInfo)
    {
        return new MatchInfo
        {
            address = unityMatchInfo.address,
            port = unityMatchInfo.port,
            networkId = unityMatchInfo.networkId,
            nodeId = unityMatchInfo.nodeId
        };
    }

    public static implicit operator MatchInfo(UnityEngine.Networking.Match.MatchInfoSnapshot unityMatchInfoSnapshot)
    {
        // The snapshot form fills only the name, network id and first direct-connect addresses,
        // leaving address and port unset.
        return new MatchInfo
        {
            name = DecodeUnityRelayMatchName(unityMatchInfoSnapshot.name),
            networkId = unityMatchInfoSnapshot.networkId,
            publicClientAddress = unityMatchInfoSnapshot.directConnectInfos[0].publicAddress,
            privateClientAddress = unityMatchInfoSnapshot.directConnectInfos[0].privateAddress
        };
    }

    public string name;
    public string publicClientAddress;
    public string privateClientAddress;
    public float expirationTime;
    public IMatchmakingManager origin;

    // extra characters are added to match names by Unity before uploading/downloading, they must be removed
    static string DecodeUnityRelayMatchName(string name)
    {
        name = name.Replace("[_]", "_");
        name = name.Replace("[%]", "%");
        name = name.Replace("[[]", "[");
        return name;
    }
}
