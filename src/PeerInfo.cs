/*
 * Tracks one peer's id, ping time and connection state.
 */
using UnityEngine;
using UnityEngine.Networking;

public class PeerInfo
{
    public PeerId peerId;
    /// <summary>
    /// Starts at -1, and a new peer starts Disconnected.
    /// </summary>
    public int pingTime = -1;

    public enum ConnectionState
    {
        Local,
        Disconnected,
        Connecting,
        Connected
    }
    public ConnectionState connectionState = ConnectionState.Disconnected;
}
