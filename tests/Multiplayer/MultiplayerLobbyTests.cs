/*
 * Checks MultiplayerLobby's slot bookkeeping on the server and its binary round trip.
 * InitAsServer's first argument sets how many of the eight slots are usable; the host sits in slot
 * 0 and is ready, and teams alternate from AXIS. AddPeer fills the first open slot and RemovePeer
 * reopens it; a player's id follows its slot index. Serialize and Deserialize must carry every
 * slot and match setting and consume the stream exactly.
 */
using System.IO;
using System.Linq;
using Xunit;
using Slot = MultiplayerLobby.SlotState;

namespace Tests
{
    public class MultiplayerLobbyTests
    {
        [Fact]
        public void ServerLobbyHoldsTheHostAndTakesPeersIntoOpenSlots()
        {
            var lobby = new MultiplayerLobby();
            lobby.InitAsServer(4, "Host", "host-id", 3);

            // With 4 usable slots, slots 4 to 7 are Disabled.
            Assert.Equal(new[] { Slot.Human, Slot.Open, Slot.Open, Slot.Open, Slot.Disabled, Slot.Disabled, Slot.Disabled, Slot.Disabled }, lobby.slots.Select(s => s.state));
            Assert.Equal(new[] { TeamId.AXIS, TeamId.ALLIES, TeamId.AXIS, TeamId.ALLIES }, lobby.slots.Take(4).Select(s => s.team));
            Assert.True(lobby.slots[0].ready);
            Assert.Equal(PlayerId.Player1, lobby.GetPlayerId(PeerId.Server));

            // Closing slot 1 sends the first peer to slot 2, which is Player3.
            lobby.slots[1].state = Slot.Closed;
            Assert.True(lobby.AddPeer(PeerId.Peer1, "Anna", "a"));
            Assert.Equal(PlayerId.Player3, lobby.GetPlayerId(PeerId.Peer1));
            // A peer already seated keeps its slot and gets its new name.
            Assert.True(lobby.AddPeer(PeerId.Peer1, "Anna2", "a"));
            Assert.Equal(PlayerId.Player3, lobby.GetPlayerId(PeerId.Peer1));
            Assert.Equal("Anna2", lobby.GetPlayerName(PeerId.Peer1));
            Assert.True(lobby.AddPeer(PeerId.Peer2, "Ben", "b"));
            // A player can also be looked up by the id string passed to AddPeer.
            Assert.Equal(PlayerId.Player4, lobby.GetPlayerId("b"));
            // No open slot left: closed and disabled slots are never given away.
            Assert.False(lobby.AddPeer(PeerId.Peer3, "Carl", "c"));
            Assert.Equal(PlayerId.Invalid, lobby.GetPlayerId(PeerId.Peer3));

            Assert.True(lobby.RemovePeer(PeerId.Peer1));
            // A second removal of the same peer finds nothing and returns false.
            Assert.False(lobby.RemovePeer(PeerId.Peer1));
            Assert.Equal(Slot.Open, lobby.slots[2].state);
            // The reopened slot 2 is the first open one again, so Carl becomes Player3.
            Assert.True(lobby.AddPeer(PeerId.Peer3, "Carl", "c"));
            Assert.Equal(PlayerId.Player3, lobby.GetPlayerId(PeerId.Peer3));

            lobby.slots[1].state = Slot.ComputerEasy;
            lobby.slots[3].state = Slot.ComputerHard;
            // Checked by slot index: the two computer states give true, while the host, a human
            // peer and the disabled slot 4 give false.
            Assert.Equal(new[] { false, true, false, true, false }, Enumerable.Range(0, 5).Select(lobby.IsComputer));
        }

        [Fact]
        public void LobbySentToAClientReadsBackTheSameAndRejectsANegativeSlotCount()
        {
            var lobby = new MultiplayerLobby();
            lobby.InitAsServer(3, "Host", "h", 2);
            lobby.AddPeer(PeerId.Peer1, "Anna", "a");
            lobby.slots[1].ready = true;
            lobby.slots[2].state = Slot.ComputerNormal;
            lobby.mission = Missions.MP44;
            lobby.gameType = GameType.Classic;
            lobby.password = "pw";
            lobby.timeUntilDefeat = 4;
            lobby.timeUntilCaptureZeppelin = 2;
            lobby.gameLocked = true;

            var mem = new MemoryStream();
            lobby.Serialize(new BinaryWriter(mem));
            mem.Position = 0;
            var copy = MultiplayerLobby.Deserialize(new BinaryReader(mem));

            // Position equal to length shows the reader consumed every byte the writer produced.
            Assert.Equal(mem.Length, mem.Position);
            Assert.Equal(lobby.slots.Select(s => (s.state, s.playerName, s.id, s.peerId, s.selectedGeneralID, s.team, s.ready)),
                copy.slots.Select(s => (s.state, s.playerName, s.id, s.peerId, s.selectedGeneralID, s.team, s.ready)));
            Assert.Equal((Missions.MP44, lobby.seed, true, GameType.Classic, "pw", 4, 2),
                (copy.mission, copy.seed, copy.gameLocked, copy.gameType, copy.password, copy.timeUntilDefeat, copy.timeUntilCaptureZeppelin));

            var bad = new MemoryStream();
            // Only one int is written, so Deserialize reads -1 as the slot count and must refuse
            // before reading further.
            new BinaryWriter(bad).Write(-1);
            bad.Position = 0;
            Assert.Throws<InvalidDataException>(() => MultiplayerLobby.Deserialize(new BinaryReader(bad)));
        }
    }
}
