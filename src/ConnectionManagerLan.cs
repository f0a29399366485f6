/*
 * Uses IP addresses and ports as peer addresses: the server binds the fixed ServerPort, a client
 * opens a transport host on any port and dials the given server address, and addresses travel in
 * the peer list as a string followed by an int32. ConnectionManagerNull is a server-only manager
 * with no transport host, whose address operations all throw.
 */
using System;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Networking.Types;

public class ConnectionManagerLan : ConnectionManager<AddressInfoLan>
{
    private const int ServerPort = 3458;

    public ConnectionManagerLan()
    {
    }

    public void StartServer()
    {
        InitNetwork(ServerPort);
        AddServerPeer();
    }

    public void StartClient(string serverAddress)
    {
        InitNetwork();
        AddServerPeer(new AddressInfoLan { address = serverAddress, port = ServerPort });
        // ConnectToPeer marks the server slot Connecting; the ConnectEvent seen by PollNetwork
        // later marks it Connected.
        ConnectToPeer(peers[(int)PeerId.Server]);
    }

    protected override void ConnectToPeer(ConnectionManager<AddressInfoLan>.Peer peer)
    {
        byte error;
        // The returned connection id is stored on the peer, and PollNetwork matches later events
        // against it.
        var connectionId = NetworkTransport.Connect(hostId, peer.addressInfo.address, peer.addressInfo.port, 0, out error);
        Debug.Log(String.Format("Connect, peerId: {0}, connectionId: {1}, address: {2} port: {3} error: {4}",
            hostId, connectionId, peer.addressInfo.address, peer.addressInfo.port, (NetworkError)error));
        peer.connectionId = connectionId;
        peer.connectionState = PeerInfo.ConnectionState.Connecting;
    }

    protected override AddressInfoLan GetAddressInfo(int connectionId)
    {
        string address;
        int port;
        NetworkID networkID;
        NodeID nodeId;
        byte error;
        NetworkTransport.GetConnectionInfo(hostId, connectionId, out address, out port, out networkID, out nodeId, out error);
        return new AddressInfoLan { address = address, port = port };
    }

    protected override bool Equals(AddressInfoLan addr1, AddressInfoLan addr2)
    {
        // Two addresses are the same peer only when both address and port match.
        return addr1.address == addr2.address && addr1.port == addr2.port;
    }

    protected override void WriteAddressInfo(BinaryWriter writer, AddressInfoLan addr)
    {
        writer.Write(addr.address);
        writer.Write(addr.port);
    }

    protected override AddressInfoLan ReadAddressInfo(BinaryReader reader)
    {
        // Reads the fields in the order WriteAddressInfo writes them.
        return new AddressInfoLan { address = reader.ReadString(), port = reader.ReadInt32() };
    }
}

public class AddressInfoNull
{
    public AddressInfoNull() { }
}

public class ConnectionManagerNull : ConnectionManager<AddressInfoNull>
{
    protected override void ConnectToPeer(Peer peer) { throw new NotSupportedException(); }
    protected override AddressInfoNull GetAddressInfo(int connectionId) { throw new NotSupportedException(); }
    protected override bool Equals(AddressInfoNull addr1, AddressInfoNull addr2) { throw new NotSupportedException(); }
    protected override void WriteAddressInfo(BinaryWriter writer, AddressInfoNull addr) { throw new NotSupportedException(); }
    protected override AddressInfoNull ReadAddressInfo(BinaryReader reader) { throw new NotSupportedException(); }

    /// <summary>
    /// Becomes the local server without calling InitNetwork, so hostId stays -1 and PollNetwork
    /// returns at once.
    /// </summary>
    public ConnectionManagerNull() { AddServerPeer(); }
}
