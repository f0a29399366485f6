/*
 * Runs LAN matchmaking over loopback: one MatchmakingManagerLan hosts, another searches, joins and
 * then trades connection events with the host. Progress is driven by calling Update on the
 * matchmaker or on the connection managers inside Until, which polls with short sleeps. Watch
 * turns events into strings in a shared log that the tests assert on. Teardown actions are added
 * to cleanup as objects are made and run in reverse in Dispose, followed by a transport shutdown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Engine = UnityEngine.StandIn.Player;
using Xunit;

namespace Tests
{
    // LAN matches over loopback UDP (the transport stand-in sends to GAME_NET_ADDRESS, default 127.0.0.1).
    public class MultiplayerLanTests : IDisposable
    {
        /// <summary>
        /// Teardown actions in creation order; Dispose runs them last to first.
        /// </summary>
        readonly List<Action> cleanup = new List<Action>();

        /// <summary>
        /// Shuts the transport down first so each test starts with it closed.
        /// </summary>
        public MultiplayerLanTests() { Engine.Reset(); UnityEngine.Networking.NetworkTransport.Shutdown(); }

        public void Dispose()
        {
            // Reverse order disconnects the joining side, registered last, before the host's match
            // is destroyed.
            for (int i = cleanup.Count - 1; i >= 0; i--) cleanup[i]();
            UnityEngine.Networking.NetworkTransport.Shutdown();
        }

        // Polls until the condition holds, for at most about four seconds.
        internal static bool Until(Func<bool> done, params Action[] pumps)
        {
            // Pumps run before every check, so a condition met by the final pump still counts.
            for (int i = 0; i < 400; i++)
            {
                foreach (var p in pumps) p();
                if (done()) return true;
                Thread.Sleep(10);
            }
            return false;
        }

        internal static void Watch(IConnectionManager cm, List<string> log)
        {
            // Each entry is a fixed prefix plus the value, e.g. "id Peer1" or "disconnected
            // ServerFull", which the tests match exactly.
            cm.LocalPeerIdRecieved = () => log.Add("id " + cm.LocalPeerId);
            cm.PeerDisconnectedFromServer = p => log.Add("peer left " + p);
            cm.DisconnectedFromServer = r => log.Add("disconnected " + r);
            cm.ServerChanged = p => log.Add("server " + p);
            cm.PeerDisconnected = p => log.Add("peer lost " + p);
        }

        // A hosted match, and a second manager that has found and joined it; both connection managers answer events into log.
        internal static (MatchmakingManagerLan host, Match hosted, MatchmakingManagerLan seeker, Match joined) HostAndJoin(List<Action> cleanup, List<string> log, string name = "Tank Duel")
        {
            var host = new MatchmakingManagerLan(7);
            Match hosted = null;
            var created = (CommunicationResult)(-1);
            // Nothing is pumped before the assertion below, so the callback must already have run
            // inside CreateMatch.
            host.CreateMatch(name, 2, "", (r, m) => { created = r; hosted = m; });
            // Registered before the assertions, so a failed create is still torn down; the null
            // checks cover a callback that never ran.
            cleanup.Add(() => { hosted?.Destroy(); hosted?.connectionManager.Disconnect(); });
            Assert.Equal(CommunicationResult.Success, created);
            Assert.Equal(PeerId.Server, hosted.connectionManager.LocalPeerId);
            Watch(hosted.connectionManager, log);

            var seeker = new MatchmakingManagerLan(7);
            List<MatchInfo> found = null;
            seeker.StartSearchingForMatches((r, list) => found = list.ToList());
            cleanup.Add(seeker.StopSearchingForMatches);
            // Discovery only advances through seeker.Update, so it is pumped until the named match
            // is listed.
            Assert.True(Until(() => found != null && found.Any(m => m.name == name), seeker.Update), "the hosted match was not listed");

            Match joined = null;
            // joined is used on the next lines, so this callback too must run inside JoinMatch.
            seeker.JoinMatch(found.First(m => m.name == name), "", (r, m) => { Assert.Equal(CommunicationResult.Success, r); joined = m; });
            cleanup.Add(() => joined?.connectionManager.Disconnect());
            Watch(joined.connectionManager, log);
            // The client gets Peer1 only after the two sides exchange messages, so both managers
            // are pumped.
            Assert.True(Until(() => joined.connectionManager.LocalPeerId == PeerId.Peer1, hosted.connectionManager.Update, joined.connectionManager.Update), "the client got no peer id");
            return (host, hosted, seeker, joined);
        }

        [Fact]
        public void HostedMatchIsListedJoinedAndTheClientBecomesPeer1()
        {
            var log = new List<string>();
            var (_, hosted, _, joined) = HostAndJoin(cleanup, log);
            Assert.Contains("id Peer1", log);
            // ValidPeers leaves out the local peer. ValidPeersIncludingLocal on the client lists
            // the server, then itself.
            Assert.Equal(new[] { PeerId.Peer1 }, hosted.connectionManager.ValidPeers.Select(p => p.peerId));
            Assert.Equal(new[] { PeerId.Server }, joined.connectionManager.ValidPeers.Select(p => p.peerId));
            Assert.Equal(new[] { PeerId.Server, PeerId.Peer1 }, joined.connectionManager.ValidPeersIncludingLocal.Select(p => p.peerId));
        }

        [Fact]
        public void LockedServerTurnsAJoiningClientAwayWithTheReason()
        {
            var log = new List<string>();
            var host = new MatchmakingManagerLan(7);
            Match hosted = null;
            host.CreateMatch("Locked", 2, "", (r, m) => hosted = m);
            cleanup.Add(() => { hosted.Destroy(); hosted.connectionManager.Disconnect(); });
            Watch(hosted.connectionManager, log);
            // Locked before any client arrives, so the first join is refused.
            hosted.connectionManager.ConnectionsLocked = true;

            Match joined = null;
            // Joins by address alone with a bare MatchInfo, without searching.
            new MatchmakingManagerLan(7).JoinMatch(new MatchInfo { address = "127.0.0.1" }, "", (r, m) => joined = m);
            cleanup.Add(() => joined.connectionManager.Disconnect());
            Watch(joined.connectionManager, log);
            Assert.True(Until(() => log.Count > 0, hosted.connectionManager.Update, joined.connectionManager.Update));
            // The whole log is compared: the client hears the reason, and the host logs no peer
            // joining or leaving.
            Assert.Equal(new[] { "disconnected ConnectionsLocked" }, log);
            Assert.Equal(PeerId.Invalid, joined.connectionManager.LocalPeerId);
            Assert.Empty(hosted.connectionManager.ValidPeers);
        }

        [Fact]
        public void KickedClientHearsWhyAndALeavingClientFreesItsPeer()
        {
            var log = new List<string>();
            var (_, hosted, _, joined) = HostAndJoin(cleanup, log);
            log.Clear();
            // The host kicks Peer1 with a reason. The client must log that reason, and the host
            // must free the peer.
            hosted.connectionManager.SendDisconnectMessage(PeerId.Peer1, DisconnectReason.ServerFull);
            Assert.True(Until(() => log.Contains("disconnected ServerFull"), hosted.connectionManager.Update, joined.connectionManager.Update));
            Assert.Contains("peer left Peer1", log);
            Assert.Empty(hosted.connectionManager.ValidPeers);

            // Runs the teardown mid-test so a second match starts clean. Clearing the list keeps
            // the real Dispose from repeating those actions.
            Dispose();
            cleanup.Clear();
            log.Clear();
            var (_, hosted2, _, joined2) = HostAndJoin(cleanup, log, "Second");
            // This time the client leaves on its own, and pumping only the host must show the peer
            // leaving.
            joined2.connectionManager.Disconnect();
            Assert.True(Until(() => log.Contains("peer left Peer1"), hosted2.connectionManager.Update));
            Assert.Empty(hosted2.connectionManager.ValidPeers);
        }

        [Fact]
        public void HiddenMatchDropsOffTheListAfterItsInfoExpires()
        {
            var log = new List<string>();
            var (host, hosted, seeker, _) = HostAndJoin(cleanup, log);
            List<MatchInfo> listed = null;
            // Searching restarts with a callback that records the next list reported.
            seeker.StopSearchingForMatches();
            seeker.StartSearchingForMatches((r, list) => listed = list.ToList());
            Assert.True(Until(() => listed != null && listed.Count == 1, seeker.Update));
            hosted.Hide();
            // The sleep and Update take in any announcement already sent before listed is cleared,
            // so only expiry can set it again.
            Thread.Sleep(50);
            seeker.Update();
            listed = null;
            // Game time, not wall time, drives expiry. After 2 seconds no new list is reported;
            // after one more second the list comes back empty.
            Engine.Step(2f);
            seeker.Update();
            Assert.Null(listed);
            Engine.Step(1f);
            seeker.Update();
            Assert.NotNull(listed);
            Assert.Empty(listed);
        }
    }
}
