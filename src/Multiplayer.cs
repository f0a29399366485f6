using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

/// <summary>
/// The multiplayer session: the lobby settings of the game being played, the connection to the
/// other peers, and the lockstep traffic. Every human player's commands for a frame go to every
/// peer (the local one included) and are kept in that player's NetworkHumanPlayer until
/// CommandQueue runs them. A skirmish against the computer is a multiplayer game with no peers.
/// </summary>
public class Multiplayer : MetaGameSingleton<Multiplayer>
{
	public class ChatMsgData
	{
		internal PlayerId sender;
		internal string text;
		internal ChatType type;
		internal TeamId team;
		internal PlayerId target;
	}

	internal MultiplayerLobby lobbySettings = new MultiplayerLobby();
	internal MultiplayerGameType type;
	/// <summary>
	/// The human players of the running game, null outside a multiplayer game.
	/// </summary>
	internal List<NetworkHumanPlayer> networkHumanPlayers;
	internal readonly List<ChatMsgData> chatBuffer = new List<ChatMsgData>();
	internal IConnectionManager connectionManager;
	internal Match match;

	public bool IsMultiplayerGame { get; set; }

	NetworkMessageType gameMessage;
	NetworkMessageType leaveGameMessage;
	NetworkMessageType minimapWarningMessage;
	NetworkMessageType joinLobbyMessage;
	NetworkMessageType lobbyMessage;
	NetworkMessageType readyMessage;
	NetworkMessageType chatMessage;
	NetworkMessageType startMessage;

	internal bool IsConnected
	{
		get { return connectionManager != null && connectionManager.LocalPeerId != PeerId.Invalid; }
	}

	internal bool IsServer
	{
		get { return connectionManager == null || connectionManager.LocalPeerId == PeerId.Server; }
	}

	internal bool IsAnotherPlayerConnected
	{
		get { return connectionManager != null && connectionManager.ValidPeers.Any(); }
	}

	/// <summary>
	/// Seconds a classic zeppelin takes to be captured, from the lobby's choice in minutes.
	/// </summary>
	internal float timeUntilCaptureZeppelin
	{
		get
		{
			var minutes = GameParams.multiplayerTimeUntilCaptureZeppelin;
			return minutes[Mathf.Clamp(lobbySettings.timeUntilCaptureZeppelin, 0, minutes.Length - 1)] * 60f;
		}
	}

	protected override void OnAwake()
	{
		base.OnAwake();
		lobbySettings.InitAsClient();
	}

	internal bool IsNormalModeMultiplayerGame()
	{
		return IsMultiplayerGame && lobbySettings.gameType == GameType.Normal;
	}

	internal bool IsClassicModeMultiplayerGame()
	{
		return IsMultiplayerGame && lobbySettings.gameType == GameType.Classic;
	}

	internal string GetPlayerName(PlayerId player)
	{
		return GetPlayerName((int)player);
	}

	internal string GetPlayerName(int slot)
	{
		return lobbySettings.slots != null && slot >= 0 && slot < lobbySettings.slots.Length ? lobbySettings.slots[slot].playerName : string.Empty;
	}

	/// <summary>
	/// A human's name, or the localised name of the computer in that slot, numbered from 1.
	/// </summary>
	internal string GetPlayerOrComputerName(PlayerId player)
	{
		int slot = (int)player;
		if (lobbySettings.slots == null || slot < 0 || slot >= lobbySettings.slots.Length)
			return string.Empty;
		if (lobbySettings.IsComputer(slot))
			return string.Format(MonoBehaviourSingleton<Localization>.instance.GetLocalizedText(lobbySettings.slots[slot].state.ToString()), slot + 1);
		return lobbySettings.slots[slot].playerName;
	}

	/// <summary>
	/// The number of slots the map offers (slots beyond the map's player count are Disabled).
	/// </summary>
	internal int GetPlayerSlotCount()
	{
		return lobbySettings.slots == null ? 0 : lobbySettings.slots.Count(s => s.state != MultiplayerLobby.SlotState.Disabled);
	}

	/// <summary>
	/// Called as the level's server starts: lists the human players of a multiplayer game and
	/// listens for their messages. A game that is not (yet) one has none: the skirmish auto test
	/// makes its level a multiplayer game of computer players only after this, in the mission's start.
	/// </summary>
	internal void ServerStart()
	{
		if (!IsMultiplayerGame)
		{
			networkHumanPlayers = new List<NetworkHumanPlayer>();
			return;
		}
		if (connectionManager != null && MonoBehaviourSingleton<GameLogic>.instance)
			MonoBehaviourSingleton<GameLogic>.instance.localPlayer = lobbySettings.GetPlayerId(LocalPeer);
		// A match's players are listed as it starts (HandleStartMessage), so that what a faster peer
		// sends while this one still loads its level is kept.
		if (connectionManager != null && networkHumanPlayers != null)
			return;
		var players = new List<NetworkHumanPlayer>();
		for (int i = 0; i < lobbySettings.slots.Length; i++)
		{
			if (!lobbySettings.IsHuman(i))
				continue;
			PeerId peer = lobbySettings.slots[i].peerId;
			if (connectionManager == null && peer == PeerId.Invalid)
				peer = PeerId.Server;
			players.Add(new NetworkHumanPlayer { playerId = (PlayerId)i, peerId = peer, connectionState = NetworkHumanPlayer.ConnectionState.Connected });
		}
		networkHumanPlayers = players;
		if (connectionManager != null && gameMessage == null)
		{
			gameMessage = connectionManager.RegisterMessageType("Game", NetworkChannelType.ReliableSequenced, HandleGameMessage);
			leaveGameMessage = connectionManager.RegisterMessageType("LeaveGame", NetworkChannelType.ReliableSequenced, HandleLeaveGameMessage);
			minimapWarningMessage = connectionManager.RegisterMessageType("MinimapWarning", NetworkChannelType.ReliableSequenced, HandleMinimapWarningMessage);
			connectionManager.PeerDisconnected = OnPeerDisconnected;
			connectionManager.PeerDisconnectedFromServer = OnPeerDisconnected;
		}
	}

	/// <summary>
	/// Takes the connection of a created or joined match. The host seats itself and each peer that
	/// sends its name, and sends the lobby to the others; a client sends its name once it has its
	/// peer id. A peer that finds no open slot is turned away as ServerFull.
	/// </summary>
	internal void OpenLobby(Match match, MultiplayerGameType type, string playerName, int maxPlayers)
	{
		this.match = match;
		this.type = type;
		connectionManager = match.connectionManager;
		networkHumanPlayers = null;
		chatBuffer.Clear();
		joinLobbyMessage = connectionManager.RegisterMessageType("JoinLobby", NetworkChannelType.ReliableSequenced, HandleJoinLobbyMessage);
		lobbyMessage = connectionManager.RegisterMessageType("Lobby", NetworkChannelType.ReliableSequenced, (source, target, reader) => lobbySettings = MultiplayerLobby.Deserialize(reader));
		readyMessage = connectionManager.RegisterMessageType("Ready", NetworkChannelType.ReliableSequenced, HandleReadyMessage);
		chatMessage = connectionManager.RegisterMessageType("Chat", NetworkChannelType.ReliableSequenced, HandleChatMessage);
		startMessage = connectionManager.RegisterMessageType("Start", NetworkChannelType.ReliableSequenced, HandleStartMessage);
		if (IsServer)
		{
			lobbySettings.InitAsServer(maxPlayers, playerName, playerName, 0);
			lobbySettings.mission = GameParams.skirmishMissions[0];
			lobbySettings.timeUntilDefeat = lobbySettings.timeUntilCaptureZeppelin = 1;
		}
		else
			lobbySettings.InitAsClient();
		connectionManager.LocalPeerIdRecieved = () => connectionManager.SendMessage(joinLobbyMessage, PeerId.Server, writer => { writer.Write(playerName); writer.Write(playerName); });
		connectionManager.PeerDisconnectedFromServer = peer => { if (IsServer && lobbySettings.RemovePeer(peer)) SendLobby(); };
		connectionManager.DisconnectedFromServer = OnDisconnectedFromServer;
		connectionManager.ServerChanged = connectionManager.PeerDisconnected = peer => { };
	}

	void HandleJoinLobbyMessage(PeerId source, PeerId target, BinaryReader reader)
	{
		if (lobbySettings.AddPeer(source, reader.ReadString(), reader.ReadString()))
			SendLobby();
		else
			connectionManager.SendDisconnectMessage(source, DisconnectReason.ServerFull);
	}

	/// <summary>
	/// The host sends the lobby as it now stands to the others.
	/// </summary>
	internal void SendLobby()
	{
		connectionManager.SendMessageToAllOthers(lobbyMessage, lobbySettings.Serialize);
	}

	/// <summary>
	/// A joined player tells the host whether it is ready; the host's own slot is always ready.
	/// </summary>
	internal void SetReady(bool ready)
	{
		if (connectionManager != null && !IsServer && IsConnected)
			connectionManager.SendMessage(readyMessage, PeerId.Server, writer => writer.Write(ready));
	}

	void HandleReadyMessage(PeerId source, PeerId target, BinaryReader reader)
	{
		var slot = lobbySettings.GetSlot(source);
		if (!IsServer || slot == null || lobbySettings.gameLocked)
			return;
		slot.ready = reader.ReadBoolean();
		SendLobby();
	}

	/// <summary>
	/// Every human slot must be ready. The host locks the lobby (no one joins or changes it any
	/// more) and every peer starts the match with the lobby's settings and seed.
	/// </summary>
	internal bool StartMatch()
	{
		if (!IsServer || connectionManager == null || lobbySettings.gameLocked)
			return false;
		for (int i = 0; i < lobbySettings.slots.Length; i++)
		{
			if (lobbySettings.IsHuman(i) && !lobbySettings.slots[i].ready)
				return false;
		}
		lobbySettings.gameLocked = true;
		connectionManager.ConnectionsLocked = true;
		match.Hide();
		SendLobby();
		connectionManager.SendMessageToAll(startMessage);
		return true;
	}

	void HandleStartMessage(PeerId source, PeerId target, BinaryReader reader)
	{
		IsMultiplayerGame = true;
		ServerStart();
		MetaGameSingleton<MetaGame>.instance.LoadMission(lobbySettings.mission);
	}

	/// <summary>
	/// Sends a chat line to every player, the sender included; each shows it from chatBuffer.
	/// </summary>
	internal void SendChatMessage(ChatMsgData message)
	{
		if (connectionManager == null || chatMessage == null)
		{
			chatBuffer.Add(message);
			return;
		}
		connectionManager.SendMessageToAll(chatMessage, writer =>
		{
			writer.Write((int)message.sender);
			writer.Write(message.text);
			writer.Write((int)message.type);
			writer.Write((int)message.team);
			writer.Write((int)message.target);
		});
	}

	void HandleChatMessage(PeerId source, PeerId target, BinaryReader reader)
	{
		chatBuffer.Add(new ChatMsgData { sender = (PlayerId)reader.ReadInt32(), text = reader.ReadString(), type = (ChatType)reader.ReadInt32(), team = (TeamId)reader.ReadInt32(), target = (PlayerId)reader.ReadInt32() });
	}

	/// <summary>
	/// The host is gone or turned this peer away: the lobby or the game ends with the reason shown,
	/// and a game returns to the menu.
	/// </summary>
	void OnDisconnectedFromServer(DisconnectReason reason)
	{
		Debug.Log("Disconnected from the match: " + reason);
		Disconnect();
		var messageBox = MonoBehaviourSingleton<MessageBoxUI>.instance;
		if (!messageBox)
			return;
		messageBox.SetActive(true, MessageBoxUI.MessageBoxType.Ok, reason.ToString(), true);
		if (IsMultiplayerGame && MonoBehaviourSingleton<GameLogic>.instance)
			messageBox.selectAction = MetaGameSingleton<InGameUI>.instance.ReturnToMainMenuButtonEvent;
	}

	void Update()
	{
		if (connectionManager != null)
			connectionManager.Update();
	}

	PeerId LocalPeer
	{
		get { return connectionManager != null ? connectionManager.LocalPeerId : PeerId.Server; }
	}

	NetworkHumanPlayer FindPlayer(PeerId peer)
	{
		return networkHumanPlayers == null ? null : networkHumanPlayers.FirstOrDefault(p => p.peerId == peer);
	}

	/// <summary>
	/// Sends the local player's commands of a frame to every player, itself included.
	/// </summary>
	internal void SendGameMessageToAll(int frameCount, Packet packet)
	{
		if (connectionManager == null || gameMessage == null)
		{
			StorePacket(LocalPeer, frameCount, packet);
			return;
		}
		connectionManager.SendMessageToAll(gameMessage, writer =>
		{
			writer.Write(frameCount);
			writer.Write(packet.bufferLength);
			writer.Write(packet.buffer, 0, packet.bufferLength);
		});
	}

	void HandleGameMessage(PeerId source, PeerId target, BinaryReader reader)
	{
		int frame = reader.ReadInt32();
		int length = reader.ReadInt32();
		StorePacket(source, frame, new Packet { buffer = reader.ReadBytes(length), bufferLength = length });
	}

	void StorePacket(PeerId source, int frame, Packet packet)
	{
		var player = FindPlayer(source);
		if (player == null)
			return;
		lock (networkHumanPlayers)
		{
			player.receivedPackets[frame] = packet;
			player.maxReceivedFrameCount = Math.Max(player.maxReceivedFrameCount, frame);
			player.confirmedLastFrame = Math.Max(player.confirmedLastFrame, frame);
		}
	}

	/// <summary>
	/// Tells the others that the local player leaves after the last frame it has sent.
	/// </summary>
	internal void SendLeaveGameMessage()
	{
		if (connectionManager == null || leaveGameMessage == null)
			return;
		var local = FindPlayer(LocalPeer);
		int lastFrame = local != null ? local.maxReceivedFrameCount : -1;
		connectionManager.SendMessageToAllOthers(leaveGameMessage, writer => writer.Write(lastFrame));
	}

	void HandleLeaveGameMessage(PeerId source, PeerId target, BinaryReader reader)
	{
		int lastFrame = reader.ReadInt32();
		var player = FindPlayer(source);
		if (player == null)
			return;
		Debug.Log(GetPlayerName(player.playerId) + " left the game after frame " + lastFrame);
		lock (networkHumanPlayers)
		{
			player.confirmedLastFrame = lastFrame;
			player.connectionState = NetworkHumanPlayer.ConnectionState.Disconnecting;
		}
	}

	void OnPeerDisconnected(PeerId peer)
	{
		var player = FindPlayer(peer);
		if (player == null)
			return;
		lock (networkHumanPlayers)
		{
			// The frames it did send are still run; CommandQueue marks it disconnected after them.
			player.confirmedLastFrame = player.maxReceivedFrameCount;
			player.connectionState = NetworkHumanPlayer.ConnectionState.Disconnecting;
		}
	}

	internal void SendMinimapWarningMessage(MinimapWarningType warningType, Vector3 position, PlayerId player)
	{
		if (connectionManager == null || minimapWarningMessage == null)
		{
			ShowMinimapWarning(warningType, position, player);
			return;
		}
		connectionManager.SendMessageToAll(minimapWarningMessage, writer =>
		{
			writer.Write((int)warningType);
			writer.Write(position.x);
			writer.Write(position.y);
			writer.Write(position.z);
			writer.Write((int)player);
		});
	}

	void HandleMinimapWarningMessage(PeerId source, PeerId target, BinaryReader reader)
	{
		var warningType = (MinimapWarningType)reader.ReadInt32();
		var position = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
		var player = (PlayerId)reader.ReadInt32();
		var logic = MonoBehaviourSingleton<GameLogic>.instance;
		// Warnings are for the sender's team only.
		if (logic && logic.GetPlayerTeam(player) == logic.GetPlayerTeam(logic.localPlayer))
			ShowMinimapWarning(warningType, position, player);
	}

	static void ShowMinimapWarning(MinimapWarningType warningType, Vector3 position, PlayerId player)
	{
		if (MonoBehaviourSingleton<MiniMap>.instance)
			MonoBehaviourSingleton<MiniMap>.instance.RegisterWarning(warningType, position, player);
	}

	internal void Disconnect()
	{
		// The host takes its match off the list; a client only leaves it.
		if (match != null && IsServer)
			match.Destroy();
		else if (match != null)
			match.Leave();
		if (connectionManager != null)
			connectionManager.Disconnect();
		connectionManager = null;
		match = null;
		gameMessage = leaveGameMessage = minimapWarningMessage = joinLobbyMessage = lobbyMessage = readyMessage = chatMessage = startMessage = null;
		if (networkHumanPlayers != null)
		{
			lock (networkHumanPlayers)
				networkHumanPlayers.ForEach(p => p.connectionState = NetworkHumanPlayer.ConnectionState.Disconnected);
		}
	}

	internal void ReportMultiplayerEnd(AnalyticsMultiplayerFinished reason)
	{
		if (IsMultiplayerGame)
			Debug.Log("Multiplayer game ended: " + reason);
	}

	/// <summary>
	/// Sets up the same skirmish again against the same computer players, with a new seed; the
	/// caller then loads the map (the results screen's replay through InGameUI.ReplayButtonEvent).
	/// </summary>
	internal void ReplaySkirmish()
	{
		IsMultiplayerGame = true;
		type = MultiplayerGameType.Skirmish;
		lobbySettings.seed = (int)DateTime.Now.Ticks;
	}
}
