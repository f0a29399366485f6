/*
 * Per-peer record of a networked human player: connection state, readiness and inconsistency
 * flags, and received packets sorted by integer key.
 */
using System.Collections.Generic;
using UnityEngine;

internal class NetworkHumanPlayer {
    internal enum ConnectionState {
        Connected,
        Disconnecting,
        Disconnected,
    }
    internal PlayerId playerId;
    internal PeerId peerId;
    internal ConnectionState connectionState;
    /// <summary>
    /// True only once fully disconnected, not while Disconnecting.
    /// </summary>
    internal bool disconnected {
        get {
            return connectionState == ConnectionState.Disconnected;
        }
    }
    internal bool readyToCountDown;
    internal bool hasInconsistency;
    internal SortedList<int, Packet> receivedPackets = new SortedList<int, Packet> ();
    /// <summary>
    /// The start values -1 and int.MinValue stand below any real frame number.
    /// </summary>
    internal int maxReceivedFrameCount = -1;
    internal Dictionary<NetworkHumanPlayer, int> lastFramesRecievedByOthers = new Dictionary<NetworkHumanPlayer, int> ();
    internal int confirmedLastFrame = int.MinValue;
}
