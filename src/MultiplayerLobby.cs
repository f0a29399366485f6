/*
 * Holds a multiplayer lobby: eight player slots plus match settings. The host sets it up with
 * InitAsServer, a client with InitAsClient. Peers are placed into slots as they connect, and a
 * slot's index also serves as its player id. Serialize and Deserialize write and read the whole
 * state in one fixed field order, so the two must change together.
 */
using System;
using System.Collections.Generic;
using System.IO;

public class MultiplayerLobby
{
	public class SlotInfo
	{
		internal SlotState state;

		internal string playerName;

		internal string id;

		internal PeerId peerId;

		internal int selectedGeneralID;

		internal TeamId team;

		internal bool ready;

		/// <summary>
		/// Resets only the occupancy fields; team, ready and selected general keep their values, so
		/// a slot freed by RemovePeer still holds them.
		/// </summary>
		public void Init()
		{
			state = SlotState.Open;
			playerName = string.Empty;
			id = string.Empty;
			peerId = PeerId.Invalid;
		}
	}

	public enum SlotState : byte
	{
		Human,
		Open,
		Closed,
		ComputerEasy,
		ComputerNormal,
		ComputerHard,
		Disabled
	}

	public SlotInfo[] slots;

	internal Missions mission;

	internal int seed;

	internal string password = string.Empty;

	internal bool gameLocked;

	internal GameType gameType;

	internal int timeUntilDefeat;

	internal int timeUntilCaptureZeppelin;

	public void InitAsServer(int maxPlayers, string playerName, string id, int selectedGeneralID)
	{
		Init();
		for (int i = 0; i < slots.Length; i++)
		{
			// Teams alternate by index: even slots (0, 2, 4, 6) are AXIS and odd slots are ALLIES.
			slots[i].team = ((i % 2 != 0) ? TeamId.ALLIES : TeamId.AXIS);
			slots[i].ready = false;
		}
		// Slot 0 is always the host, already marked ready.
		slots[0].state = SlotState.Human;
		slots[0].peerId = PeerId.Server;
		slots[0].playerName = playerName;
		slots[0].id = id;
		slots[0].ready = true;
		slots[0].selectedGeneralID = selectedGeneralID;
		// Slots from maxPlayers upward are disabled. For example, maxPlayers 4 disables slots 4 to
		// 7, and a value of 8 or more disables none.
		for (int j = maxPlayers; j < slots.Length; j++)
		{
			slots[j].state = SlotState.Disabled;
		}
		// Only the low 32 bits of the tick count are kept, so the seed can be negative.
		seed = (int)DateTime.Now.Ticks;
		gameLocked = false;
	}

	public void InitAsClient()
	{
		// A client only gets empty slots here; the real state arrives through Deserialize.
		Init();
	}

	private void Init()
	{
		slots = new SlotInfo[8];
		for (int i = 0; i < slots.Length; i++)
		{
			slots[i] = new SlotInfo();
			slots[i].Init();
		}
	}

	public string GetPlayerName(PeerId peerId)
	{
		SlotInfo slot = GetSlot(peerId);
		if (slot != null)
		{
			return slot.playerName;
		}
		return null;
	}

	public string GetControlType(PeerId peerId)
	{
		SlotInfo slot = GetSlot(peerId);
		if (slot != null)
		{
			return slot.playerName;
		}
		return null;
	}

	public PlayerId GetPlayerId(PeerId peerId)
	{
		for (int i = 0; i < slots.Length; i++)
		{
			if (slots[i].peerId == peerId)
			{
				// The index of the first slot whose peer matches, found by linear scan, is the
				// player id.
				return (PlayerId)i;
			}
		}
		return PlayerId.Invalid;
	}

	public PlayerId GetPlayerId(string id)
	{
		for (int i = 0; i < slots.Length; i++)
		{
			if (slots[i].id == id)
			{
				return (PlayerId)i;
			}
		}
		return PlayerId.Invalid;
	}

	internal bool IsComputer(int slotIndex)
	{
		SlotState state = slots[slotIndex].state;
		// Relies on ComputerEasy, ComputerNormal and ComputerHard being consecutive in SlotState.
		if (state >= SlotState.ComputerEasy)
		{
			return state <= SlotState.ComputerHard;
		}
		return false;
	}

	internal bool IsHuman(int slotIndex)
	{
		return slots[slotIndex].state == SlotState.Human;
	}

	internal SlotInfo GetSlot(PlayerId playerId)
	{
		// The id is used directly as an array index, with no range check.
		return slots[(int)playerId];
	}

	internal SlotInfo GetSlot(PeerId peerId)
	{
		// Invalid never matches, even though every empty slot carries PeerId.Invalid.
		if (peerId != PeerId.Invalid)
		{
			foreach (SlotInfo slotInfo in slots)
			{
				if (slotInfo.peerId == peerId)
				{
					return slotInfo;
				}
			}
		}
		return null;
	}

	private SlotInfo GetFirstOpenSlot()
	{
		foreach (SlotInfo slotInfo in slots)
		{
			if (slotInfo.state == SlotState.Open)
			{
				return slotInfo;
			}
		}
		return null;
	}

	public bool AddPeer(PeerId peerId, string playerName, string id)
	{
		// A peer that already has a slot keeps it and has its name and id overwritten. Otherwise
		// it takes the first Open slot, never a Closed, Disabled or computer slot, and false means
		// none was open.
		SlotInfo slot = GetSlot(peerId);
		if (slot == null)
		{
			slot = GetFirstOpenSlot();
			if (slot == null)
			{
				return false;
			}
		}
		slot.peerId = peerId;
		slot.state = SlotState.Human;
		slot.playerName = playerName;
		slot.id = id;
		return true;
	}

	public bool RemovePeer(PeerId peerId)
	{
		SlotInfo slot = GetSlot(peerId);
		if (slot != null)
		{
			slot.Init();
			return true;
		}
		return false;
	}

	public void Serialize(BinaryWriter writer)
	{
		// The slot count comes first so Deserialize knows how many slot records follow; peer ids
		// and enums are narrowed to one byte each.
		writer.Write(slots.Length);
		foreach (SlotInfo slotInfo in slots)
		{
			writer.Write((byte)slotInfo.state);
			writer.Write(slotInfo.playerName);
			writer.Write(slotInfo.id);
			writer.Write((byte)slotInfo.peerId);
			writer.Write(slotInfo.selectedGeneralID);
			writer.Write((byte)slotInfo.team);
			writer.Write(slotInfo.ready);
		}
		writer.Write((byte)mission);
		writer.Write(seed);
		writer.Write(gameLocked);
		writer.Write((byte)gameType);
		writer.Write(password);
		writer.Write(timeUntilDefeat);
		writer.Write(timeUntilCaptureZeppelin);
	}

	public static MultiplayerLobby Deserialize(BinaryReader reader)
	{
		MultiplayerLobby multiplayerLobby = new MultiplayerLobby();
		// A negative count is rejected. The slot array then takes its length from the stream
		// rather than the eight that Init creates.
		int slotCount = reader.ReadInt32();
		if (slotCount < 0)
		{
			throw new InvalidDataException();
		}
		List<SlotInfo> slotList = new List<SlotInfo>();
		for (int i = 0; i < slotCount; i++)
		{
			SlotInfo slotInfo = new SlotInfo
			{
				state = (SlotState)reader.ReadByte(),
				playerName = reader.ReadString(),
				id = reader.ReadString(),
				peerId = (PeerId)reader.ReadByte(),
				selectedGeneralID = reader.ReadInt32(),
				team = (TeamId)reader.ReadByte(),
				ready = reader.ReadBoolean()
			};
			slotList.Add(slotInfo);
		}
		multiplayerLobby.slots = slotList.ToArray();
		// The fields after the slots are read in exactly the order Serialize writes them.
		multiplayerLobby.mission = (Missions)reader.ReadByte();
		multiplayerLobby.seed = reader.ReadInt32();
		multiplayerLobby.gameLocked = reader.ReadBoolean();
		multiplayerLobby.gameType = (GameType)reader.ReadByte();
		multiplayerLobby.password = reader.ReadString();
		multiplayerLobby.timeUntilDefeat = reader.ReadInt32();
		multiplayerLobby.timeUntilCaptureZeppelin = reader.ReadInt32();
		return multiplayerLobby;
	}
}
