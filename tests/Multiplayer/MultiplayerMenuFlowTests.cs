/*
 * Drives the multiplayer menu's LAN page through whole hosting and joining flows over loopback.
 * The first test hosts a match on a separate inactive Multiplayer, then lists and joins it from
 * the menu. It checks the seats on both sides, leaves, then closes every other slot and checks
 * that a second join is refused with a message. The second test hosts from the menu's own fields
 * and joins with a separate matchmaker and guest Multiplayer. It checks that START waits for the
 * guest to be ready, then starts the same mission with the same seed on both peers. The local side
 * advances through Engine.Step inside MultiplayerLanTests.Until, alongside the other side's
 * connection manager.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;
using Engine = UnityEngine.StandIn.Player;

namespace Tests
{
    // The menu's LAN page over loopback: this process runs the menu (MultiplayerUI and the Multiplayer singleton, stepped
    // as frames); the host is a plain LAN match whose Multiplayer sits on an inactive object and is pumped by hand.
    public class MultiplayerMenuFlowTests : IDisposable
    {
        /// <summary>
        /// Disconnects registered by the tests, which Dispose runs latest first.
        /// </summary>
        readonly List<Action> cleanup = new List<Action>();

        public MultiplayerMenuFlowTests() { Engine.Reset(); NetworkTransport.Shutdown(); }

        public void Dispose()
        {
            for (int i = cleanup.Count - 1; i >= 0; i--) cleanup[i]();
            NetworkTransport.Shutdown();
            Engine.Reset();
        }

        /// <summary>
        /// Controller, EventSystem and a CommonUI with its audio source, made in both tests before
        /// the Multiplayer and MultiplayerUI objects.
        /// </summary>
        static void MenuObjects()
        {
            new GameObject("Controller").AddComponent<Controller>();
            new GameObject("EventSystem").AddComponent<UnityEngine.EventSystems.EventSystem>();
            var common = new GameObject("CommonUI");
            common.AddComponent<CommonUI>().audioSource = common.AddComponent<AudioSource>();
        }

        [Fact]
        public void LanPageListsAHostedMatchJoinsItAndTheHostSeatsThePlayerUntilItLeaves()
        {
            MenuObjects();
            var local = new GameObject("Multiplayer").AddComponent<Multiplayer>();
            var ui = new GameObject("MultiplayerUI").AddComponent<MultiplayerUI>();
            var hostSide = new GameObject("Host");
            hostSide.SetActive(false);
            var host = hostSide.AddComponent<Multiplayer>();

            Match hosted = null;
            // The match is created directly through a LAN manager, not through the menu; the
            // host's lobby is then opened on it under Anna's name.
            new MatchmakingManagerLan(1).CreateMatch("Hill 112", 4, "", (r, m) => hosted = m);
            cleanup.Add(() => host.Disconnect());
            host.OpenLobby(hosted, MultiplayerGameType.LAN, "Anna", 4);

            // Opens the LAN page; steps of 0.01 seconds let it search until the hosted match shows
            // in matchList.
            ui.Init(MPUIState.LobbyMenu, MPUIType.LAN, true);
            cleanup.Add(() => local.Disconnect());
            Assert.True(MultiplayerLanTests.Until(() => ui.matchList.Any(m => m.name == "Hill 112"), () => Engine.Step(0.01f)), "the LAN page listed no match");

            // Joins as Ben; the menu's Multiplayer stays the singleton and takes the LAN game
            // type.
            ui.JoinMatch(ui.matchList.First(m => m.name == "Hill 112"), "Ben");
            Assert.Same(local, Multiplayer.instance);
            Assert.Equal(MultiplayerGameType.LAN, local.type);
            // Pumps the host by hand and steps the menu until the joiner's lobby seats Ben at
            // Peer1.
            Assert.True(MultiplayerLanTests.Until(() => local.lobbySettings.GetPlayerName(PeerId.Peer1) == "Ben", hosted.connectionManager.Update, () => Engine.Step(0.01f)), "the joined player got no seat");
            // The first four slots are Anna, Ben and two empty ones; slot 4, past them, is
            // Disabled.
            Assert.Equal(new[] { "Anna", "Ben", "", "" }, local.lobbySettings.slots.Take(4).Select(s => s.playerName));
            Assert.Equal(MultiplayerLobby.SlotState.Disabled, local.lobbySettings.slots[4].state);
            // On the host, Peer1 holds Player2.
            Assert.Equal(PlayerId.Player2, host.lobbySettings.GetPlayerId(PeerId.Peer1));

            local.Disconnect();
            // After the joiner disconnects only the host is pumped, until Peer1 maps to no player
            // and its slot is Open again.
            Assert.True(MultiplayerLanTests.Until(() => host.lobbySettings.GetPlayerId(PeerId.Peer1) == PlayerId.Invalid, hosted.connectionManager.Update), "the host kept the leaver's seat");
            Assert.Equal(MultiplayerLobby.SlotState.Open, host.lobbySettings.slots[1].state);

            // With every other slot closed the match is full: the joiner is turned away, sees why, and the page lists again.
            var box = new GameObject("MessageBoxUI").AddComponent<MessageBoxUI>();
            box.panel.text = new GameObject("Text").AddComponent<UnityEngine.UI.Text>();
            // Closing slots 1 to 3 leaves only the host's slot 0, so the match has no room.
            for (int i = 1; i < 4; i++) host.lobbySettings.slots[i].state = MultiplayerLobby.SlotState.Closed;
            Assert.True(MultiplayerLanTests.Until(() => ui.matchList.Any(m => m.name == "Hill 112"), () => Engine.Step(0.01f)), "the page did not list again");
            ui.JoinMatch(ui.matchList.First(m => m.name == "Hill 112"), "Ben");
            Assert.True(MultiplayerLanTests.Until(() => box.isActive, hosted.connectionManager.Update, () => Engine.Step(0.01f)), "the full match did not turn the joiner away");
            // The box shows ServerFull, and the menu holds no match afterwards.
            Assert.Equal("ServerFull", box.panel.text.text);
            Assert.Null(local.match);
            // The page goes back to listing and finds the match again.
            Assert.True(MultiplayerLanTests.Until(() => ui.matchList.Any(m => m.name == "Hill 112"), () => Engine.Step(0.01f)), "the page did not list again");
        }
    
        [Fact]
        public void LanPageHostsATypedMatchAndStartWaitsForTheJoinerThenLoadsTheMapOnBothWithOneSeed()
        {
            MenuObjects();
            // Points GAME_DATA_DIR at a new temporary directory for this test.
            Environment.SetEnvironmentVariable("GAME_DATA_DIR", System.IO.Directory.CreateTempSubdirectory("lan-menu-test").FullName);
            new GameObject("PlayerProfile").AddComponent<PlayerProfile>(); // the skirmish page, where the host sets the lobby up, offers the maps it can play
            var meta = new GameObject("MetaGame").AddComponent<MetaGame>();
            // Each load of MetaGame.loadingScene appends its name to loaded.
            meta.gameState = MetaGame.GameState.MainMenu;
            var loaded = new List<string>();
            Engine.RegisterScene(MetaGame.loadingScene, () => loaded.Add(MetaGame.loadingScene));
            var local = new GameObject("Multiplayer").AddComponent<Multiplayer>();
            var ui = new GameObject("MultiplayerUI").AddComponent<MultiplayerUI>();
            // The match and player names are typed into these fields before CreateMatch.
            ui.matchNameField = new GameObject("MatchName").AddComponent<UnityEngine.UI.InputField>();
            ui.playerNameField = new GameObject("PlayerName").AddComponent<UnityEngine.UI.InputField>();
            var guestSide = new GameObject("Guest");
            guestSide.SetActive(false);
            // The guest's Multiplayer sits on an inactive object, and its connection manager is
            // updated by hand.
            var guest = guestSide.AddComponent<Multiplayer>();
            cleanup.Add(() => { local.Disconnect(); guest.Disconnect(); });

            ui.Init(MPUIState.LobbyMenu, MPUIType.LAN, true);
            ui.matchNameField.text = "Hill 112";
            ui.playerNameField.text = "Anna";
            // Hosting from the page makes the menu's Multiplayer the server of a new match.
            ui.CreateMatch();
            Assert.NotNull(local.match);
            Assert.True(local.IsServer);

            // A separate LAN manager searches for the new match; each callback keeps a copy of the
            // list it got.
            var seeker = new MatchmakingManagerLan(1);
            List<MatchInfo> found = null;
            seeker.StartSearchingForMatches((r, list) => found = list.ToList());
            cleanup.Add(seeker.StopSearchingForMatches);
            Assert.True(MultiplayerLanTests.Until(() => found != null && found.Any(m => m.name == "Hill 112"), seeker.Update), "the created match was not listed");
            // Once joined, the guest opens its lobby as Ben.
            seeker.JoinMatch(found.First(), "", (r, m) => guest.OpenLobby(m, MultiplayerGameType.LAN, "Ben", 8));
            // Updates the guest's connection manager and steps one 0.01-second frame for the menu
            // side.
            Action pump = () => { guest.connectionManager.Update(); Engine.Step(0.01f); };
            Assert.True(MultiplayerLanTests.Until(() => guest.lobbySettings.GetPlayerName(PeerId.Peer1) == "Ben", pump), "the joiner got no seat");
            Assert.Equal(new[] { "Anna", "Ben" }, guest.lobbySettings.slots.Take(2).Select(s => s.playerName));

            // The joiner is not ready yet: the host's START does nothing.
            ui.StartSkirmish();
            Assert.False(local.lobbySettings.gameLocked);
            guest.SetReady(true);
            // After SetReady, the host's lobby shows slot 1 ready.
            Assert.True(MultiplayerLanTests.Until(() => local.lobbySettings.slots[1].ready, pump));
            ui.StartSkirmish();
            // This START goes through, and the guest's match begins.
            Assert.True(MultiplayerLanTests.Until(() => guest.IsMultiplayerGame, pump), "the joiner's match did not start");

            Assert.True(local.IsMultiplayerGame);
            Assert.True(guest.lobbySettings.gameLocked);
            // The host's connections are locked once the game starts.
            Assert.True(local.connectionManager.ConnectionsLocked);
            // Both peers have the same seed and mission, and the local MetaGame's current mission
            // is that mission.
            Assert.Equal(local.lobbySettings.seed, guest.lobbySettings.seed);
            Assert.Equal(local.lobbySettings.mission, guest.lobbySettings.mission);
            Assert.Equal(local.lobbySettings.mission, meta.currentMission);
            // The loading scene was loaded exactly once.
            Assert.Equal(new[] { MetaGame.loadingScene }, loaded);
            // Both peers map Player1 to the server and Player2 to Peer1, in that order.
            foreach (var mp in new[] { local, guest })
                Assert.Equal(new[] { (PlayerId.Player1, PeerId.Server), (PlayerId.Player2, PeerId.Peer1) }, mp.networkHumanPlayers.Select(p => (p.playerId, p.peerId)));
        }
    }
}
