/*
 * Checks the relay and composite matchmaking managers when the relay service cannot be reached.
 * One test drives a relay manager alone: create and join report a service error with no match. The
 * match list is empty and arrives once on the first Update and again after two seconds of engine
 * time, then stops after StopSearchingForMatches. The other test puts the relay and a LAN manager
 * into a composite, finds a LAN-hosted match through it and joins that match over loopback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Networking.Match;
using Xunit;
using Engine = UnityEngine.StandIn.Player;

namespace Tests
{
    // The relay matchmaking service cannot be had here: every request fails.
    public class MultiplayerMatchmakingTests : IDisposable
    {
        /// <summary>
        /// Cleanups from the composite test, which Dispose runs latest first.
        /// </summary>
        readonly List<Action> cleanup = new List<Action>();

        public MultiplayerMatchmakingTests() { Engine.Reset(); NetworkTransport.Shutdown(); }

        public void Dispose()
        {
            for (int i = cleanup.Count - 1; i >= 0; i--) cleanup[i]();
            NetworkTransport.Shutdown();
            Engine.Reset();
        }

        /// <summary>
        /// Each call makes a new NetworkMatch component on a new object for the relay manager to
        /// use.
        /// </summary>
        static MatchmakingManagerRelay Relay() => new MatchmakingManagerRelay(new GameObject("Matchmaker").AddComponent<NetworkMatch>(), 7);

        [Fact]
        public void RelayMatchCannotBeCreatedOrJoinedAndListsNothingEveryTwoSeconds()
        {
            var relay = Relay();
            var results = new List<(CommunicationResult, Match)>();
            relay.CreateMatch("Relay game", 4, "", (r, m) => results.Add((r, m)));
            relay.JoinMatch(new MatchInfo { name = "Relay game" }, "", (r, m) => results.Add((r, m)));
            // Both callbacks have run by the time the calls return, each with ServiceError and no
            // match.
            Assert.Equal(new[] { (CommunicationResult.ServiceError, (Match)null), (CommunicationResult.ServiceError, (Match)null) }, results);

            var lists = new List<List<MatchInfo>>();
            relay.StartSearchingForMatches((r, list) => lists.Add(list));
            // The first Update delivers one empty list; the second, with no engine time passed,
            // delivers none.
            relay.Update();
            relay.Update();
            Assert.Single(lists);
            Assert.Empty(lists[0]);
            // After two seconds the next Update lists again.
            Engine.Step(2f);
            relay.Update();
            Assert.Equal(2, lists.Count);
            relay.StopSearchingForMatches();
            // After stopping, another two seconds and an Update bring no list.
            Engine.Step(2f);
            relay.Update();
            Assert.Equal(2, lists.Count);
        }

        [Fact]
        public void CompositeListsTheLanMatchBesideTheFailingRelayAndJoinsThroughItsOrigin()
        {
            var host = new MatchmakingManagerLan(7);
            Match hosted = null;
            host.CreateMatch("Composite", 2, "", (r, m) => hosted = m);
            // At the end of the test, destroys the hosted match and disconnects its connection
            // manager.
            cleanup.Add(() => { hosted.Destroy(); hosted.connectionManager.Disconnect(); });
            MultiplayerLanTests.Watch(hosted.connectionManager, new List<string>());

            var lan = new MatchmakingManagerLan(7);
            var composite = new MatchmakingManagerComposite();
            composite.Add(Relay());
            composite.Add(lan);
            // The composite refuses to create a match.
            Assert.Throws<NotSupportedException>(() => composite.CreateMatch("x", 2, "", (r, m) => { }));

            List<MatchInfo> listed = null;
            composite.StartSearchingForMatches((r, list) => listed = list);
            cleanup.Add(composite.StopSearchingForMatches);
            Assert.True(MultiplayerLanTests.Until(() => listed != null && listed.Count > 0, composite.Update));
            var found = Assert.Single(listed);
            Assert.Equal("Composite", found.name);
            // The listed match records the LAN manager as its origin; joining through the
            // composite gives a LAN connection manager.
            Assert.Same(lan, found.origin);

            Match joined = null;
            composite.JoinMatch(found, "", (r, m) => joined = m);
            cleanup.Add(() => joined.connectionManager.Disconnect());
            Assert.IsType<ConnectionManagerLan>(joined.connectionManager);
            MultiplayerLanTests.Watch(joined.connectionManager, new List<string>());
            // Pumps host and joiner until the joiner is given Peer1.
            Assert.True(MultiplayerLanTests.Until(() => joined.connectionManager.LocalPeerId == PeerId.Peer1, hosted.connectionManager.Update, joined.connectionManager.Update));
        }
    }
}
