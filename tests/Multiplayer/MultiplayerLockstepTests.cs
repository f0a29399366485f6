/*
 * Runs a two-peer LAN match in one process and checks how per-frame command packets pass between
 * the peers in lockstep. The constructor hosts and joins a match through
 * MultiplayerLanTests.HostAndJoin and builds the client's game objects. It gives the host a
 * two-player lobby and the client a serialized copy of it, then starts both Multiplayer
 * components. Tests step the client by setting logic.frameCount and calling queue.ServerUpdate,
 * and let the host send packets with SendGameMessageToAll. Both connection managers are pumped
 * through MultiplayerLanTests.Until until a condition holds, and Dispose runs the registered
 * cleanups and resets the transport and the engine.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;
using Engine = UnityEngine.StandIn.Player;

namespace Tests
{
    // Two peers of a LAN match in one process: this process runs the client's game (GameLogic, CommandQueue and the
    // Multiplayer singleton); the host's Multiplayer sits on an inactive object so it never claims the singleton.
    public class MultiplayerLockstepTests : IDisposable
    {
        /// <summary>
        /// Undo actions registered while hosting and joining; Dispose runs them latest first.
        /// </summary>
        readonly List<Action> cleanup = new List<Action>();
        GameLogic logic;
        CommandQueue queue;
        Multiplayer client, server;
        IConnectionManager serverCm, clientCm;

        /// <summary>
        /// xUnit builds a new instance for each test, so the engine and the network transport are
        /// reset here before any match is hosted.
        /// </summary>
        public MultiplayerLockstepTests()
        {
            Engine.Reset();
            NetworkTransport.Shutdown();
            // Of the four returned values only the hosted and joined matches are kept; every test
            // updates their connection managers by hand.
            var (_, hosted, _, joined) = MultiplayerLanTests.HostAndJoin(cleanup, new List<string>(), "Lockstep");
            serverCm = hosted.connectionManager;
            clientCm = joined.connectionManager;

            var game = new GameObject("Game");
            game.AddComponent<MetaGame>();
            logic = game.AddComponent<GameLogic>();
            logic.autotestEnabled = true; // ChatterEnded is then consumed without a mission
            game.AddComponent<StatisticsSystem>();
            queue = game.AddComponent<CommandQueue>();
            client = game.AddComponent<Multiplayer>();
            var hostSide = new GameObject("Host");
            hostSide.SetActive(false);
            server = hostSide.AddComponent<Multiplayer>();

            // The lobby is built once on the host side with a guest on Peer1, then written to a
            // memory stream so that the client starts from its own deserialized copy rather than
            // the host's object.
            var lobby = new MultiplayerLobby();
            lobby.InitAsServer(2, "Host", "h", 0);
            Assert.True(lobby.AddPeer(PeerId.Peer1, "Guest", "g"));
            var mem = new MemoryStream();
            lobby.Serialize(new BinaryWriter(mem));
            // Rewinding is needed: after Serialize the stream sits at its end, and Deserialize
            // would start reading there.
            mem.Position = 0;
            Start(server, lobby, serverCm);
            Start(client, MultiplayerLobby.Deserialize(new BinaryReader(mem)), clientCm);
            Assert.Same(client, Multiplayer.instance);
        }

        /// <summary>
        /// Sets the lobby, the multiplayer flag and the connection manager, then calls ServerStart
        /// last; the constructor runs it for the host before the client.
        /// </summary>
        static void Start(Multiplayer mp, MultiplayerLobby lobby, IConnectionManager cm)
        {
            mp.lobbySettings = lobby;
            mp.IsMultiplayerGame = true;
            mp.connectionManager = cm;
            mp.ServerStart();
        }

        public void Dispose()
        {
            // Reverse order undoes the latest registration first.
            for (int i = cleanup.Count - 1; i >= 0; i--) cleanup[i]();
            NetworkTransport.Shutdown();
            Engine.Reset();
        }

        /// <summary>
        /// Finds mp's record for one player; Single throws when there is none or more than one,
        /// which fails the test.
        /// </summary>
        static NetworkHumanPlayer Of(Multiplayer mp, PlayerId id) => mp.networkHumanPlayers.Single(p => p.playerId == id);

        // The client's frames 0..4: its commands are packed by CommandQueue and sent by Multiplayer to both peers.
        void ClientSendsFirstFrames()
        {
            // Frame by frame the client issues 0 → {0}, 1 → {10}, 2 → {20, 21}, 3 → nothing, 4 →
            // {40}; ServerUpdate then packs and sends that frame, so frame 3 still yields a
            // packet, one with no commands.
            for (int frame = 0; frame < 5; frame++)
            {
                logic.frameCount = frame;
                if (frame != 3) queue.IssueCommand(UnitCommandType.ChatterEnded, frame * 10);
                if (frame == 2) queue.IssueCommand(UnitCommandType.ChatterEnded, 21);
                queue.ServerUpdate();
            }
        }

        /// <summary>
        /// Reads a packet back: the leading UInt32 is skipped, an Int32 gives the command count,
        /// then each Command is deserialized in turn; every command must be ChatterEnded, and only
        /// its intParam is kept.
        /// </summary>
        static int[] Params(Packet packet)
        {
            var reader = new BinaryReader(new MemoryStream(packet.buffer, 0, packet.bufferLength));
            reader.ReadUInt32();
            var result = new int[reader.ReadInt32()];
            for (int i = 0; i < result.Length; i++)
            {
                var cmd = new CommandQueue.Command();
                cmd.Deserialize(reader);
                Assert.Equal(UnitCommandType.ChatterEnded, cmd.commandType);
                result[i] = cmd.intParam;
            }
            return result;
        }

        /// <summary>
        /// Calls CommandQueue's private SerializeCommands through reflection to build a packet for
        /// the host to send; it packs from the client's queue, and in the last test it carries the
        /// order issued just before.
        /// </summary>
        Packet EmptyPacket() => (Packet)typeof(CommandQueue).GetMethod("SerializeCommands", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(queue, null);

        [Fact]
        public void EachFramesCommandsReachThePeerInOrderAndTheGameWaitsForEveryPlayer()
        {
            ClientSendsFirstFrames();
            var atServer = Of(server, PlayerId.Player2);
            // Pumps both connection managers until the host has the client's frame 4, the last one
            // sent.
            Assert.True(MultiplayerLanTests.Until(() => atServer.maxReceivedFrameCount == 4, serverCm.Update, clientCm.Update));
            Assert.Equal(new[] { 0, 1, 2, 3, 4 }, atServer.receivedPackets.Keys);
            // The values follow the frame-by-frame params of ClientSendsFirstFrames, with an empty
            // array for frame 3.
            Assert.Equal(new[] { new[] { 0 }, new[] { 10 }, new[] { 20, 21 }, new int[0], new[] { 40 } }, atServer.receivedPackets.Values.Select(Params));
            // The client keeps its own Player2 record too, with the same five frames.
            Assert.Equal(new[] { 0, 1, 2, 3, 4 }, Of(client, PlayerId.Player2).receivedPackets.Keys);

            // Frame 5 would run frame 0, but the host's packet for it has not come.
            logic.frameCount = 5;
            Assert.False(queue.IsEveryPacketReceived());
            // The host sends a packet for frame 0.
            server.SendGameMessageToAll(0, EmptyPacket());
            var hostAtClient = Of(client, PlayerId.Player1);
            Assert.True(MultiplayerLanTests.Until(() => hostAtClient.receivedPackets.ContainsKey(0), serverCm.Update, clientCm.Update));
            // With the host's frame 0 in, frame 5 can run: frame f runs the packets of frame f −
            // 5.
            Assert.True(queue.IsEveryPacketReceived());

            // The host leaves after its frame 0: that frame still runs, then the host is no longer waited for.
            server.SendLeaveGameMessage();
            Assert.True(MultiplayerLanTests.Until(() => hostAtClient.connectionState == NetworkHumanPlayer.ConnectionState.Disconnecting, serverCm.Update, clientCm.Update));
            // The host's last confirmed frame is 0, the only frame it sent.
            Assert.Equal(0, hostAtClient.confirmedLastFrame);
            // Frame 5 runs frame 0 with the host's packet, and the host is not flagged.
            queue.ServerUpdate();
            Assert.False(hostAtClient.hasInconsistency);
            logic.frameCount = 6;
            // Frame 6 would need the host's frame 1, which never comes; the leaver is not waited
            // for, and its record has moved on to Disconnected.
            Assert.True(queue.IsEveryPacketReceived());
            Assert.Equal(NetworkHumanPlayer.ConnectionState.Disconnected, hostAtClient.connectionState);
        }

        [Fact]
        public void APeerWhoseChecksumDiffersIsFlaggedAndNoLongerWaitedFor()
        {
            ClientSendsFirstFrames();
            // Overwrites the client's private currentCheckSum through reflection before the host's
            // frame 0 packet is built, so the two sides disagree when frame 0 runs.
            typeof(GameLogic).GetField("currentCheckSum", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(logic, 0xBEEFu);
            server.SendGameMessageToAll(0, EmptyPacket());
            var hostAtClient = Of(client, PlayerId.Player1);
            Assert.True(MultiplayerLanTests.Until(() => hostAtClient.receivedPackets.ContainsKey(0), serverCm.Update, clientCm.Update));
            logic.frameCount = 5;
            queue.ServerUpdate();
            // Only the host's record is flagged; the client's own Player2 record stays unflagged.
            Assert.True(hostAtClient.hasInconsistency);
            Assert.False(Of(client, PlayerId.Player2).hasInconsistency);
            logic.frameCount = 6;
            // Frame 6 needs the host's frame 1, which was never sent; the flagged host is not
            // waited for.
            Assert.True(queue.IsEveryPacketReceived());
        }

        /// <summary>
        /// Records the frame count each time ChatterEnded reaches the mission, not the command's
        /// parameter.
        /// </summary>
        class HearingMission : Mission
        {
            internal readonly List<int> heardAt = new List<int>();
            internal override void OnChatterEnded() => heardAt.Add(MonoBehaviourSingleton<GameLogic>.instance.frameCount);
        }

        [Fact]
        public void OrdersTheHostSendsWhileThisPeerStillLoadsAreRunAtTheSameFrameOnceItsLevelStarts()
        {
            var mission = new GameObject("Mission").AddComponent<HearingMission>();
            // With autotest off, the ChatterEnded order goes to the mission, which records when it
            // runs.
            logic.autotestEnabled = false;
            // The host's level is up first: its frames 0..4 arrive, frame 2 with an order, before this peer's level starts.
            for (int frame = 0; frame < 5; frame++)
            {
                // The order goes into the client's queue and is packed into the host's frame 2
                // packet by EmptyPacket.
                if (frame == 2) queue.IssueCommand(UnitCommandType.ChatterEnded, 7);
                server.SendGameMessageToAll(frame, EmptyPacket());
            }
            var hostAtClient = Of(client, PlayerId.Player1);
            // All five host frames are in before the client's level starts.
            Assert.True(MultiplayerLanTests.Until(() => hostAtClient.maxReceivedFrameCount == 4, serverCm.Update, clientCm.Update));

            client.ServerStart(); // as GameLogic.ServerStart calls it when this peer's level starts
            // Restarting leaves this peer as Player2 and keeps the host packets that arrived
            // before it.
            Assert.Equal(PlayerId.Player2, logic.localPlayer);
            Assert.Equal(new[] { 0, 1, 2, 3, 4 }, Of(client, PlayerId.Player1).receivedPackets.Keys);
            // Each of frames 0..7 finds every packet it needs; frames 5, 6 and 7 run the host's
            // frames 0, 1 and 2, so the order issued at frame 2 is heard at frame 7.
            for (int frame = 0; frame < 8; frame++)
            {
                logic.frameCount = frame;
                Assert.True(queue.IsEveryPacketReceived());
                queue.ServerUpdate();
            }
            // Frame 2's order runs at frame 2 + latency, as it does on the host.
            Assert.Equal(new[] { 7 }, mission.heardAt);
        }
    }
}
