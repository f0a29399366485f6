/*
 * Collects player orders as they are issued, packs them once per update into a binary packet that
 * starts with the local game checksum, and runs received packets so each participant applies the
 * same commands. The IssueCommand overloads build a Command from the current selection and append
 * it, under a lock, to pendingCommands; ServerUpdate drains that list through SerializeCommands.
 * In a multiplayer game the packet is sent through an event and execution trails by latency
 * frames. Each update runs the packets that every connected, consistent player sent for
 * nextFrameToExecute, checking them against the oldest checksum in checkSumList. Without
 * multiplayer, the local packet runs at once. Decoded commands go to mission handlers, to the
 * sending player, to group movement or to single units.
 */
using UnityEngine;
using System.IO;
using System.Text;
using System;
using System.Collections.Generic;
using System.Linq;

public class CommandQueue : MonoBehaviourSingleton<CommandQueue>
{
    /// <summary>
    /// Wire form of one order. Serialize and Deserialize must read and write fields in the same
    /// order: a byte type, an int target, seven floats, an int count and that many ints, int flags,
    /// a bool, two ints and an int team request. The fixed part is 54 bytes plus 4 per unit index,
    /// so a command for 3 units takes 66 bytes.
    /// </summary>
    [Serializable]
    internal class Command
    {
        public UnitCommandType commandType;
        public Vector3 targetPoint;
        public Vector3 inputReleasePoint;
        public float direction;
        public CommandFlags flags;
        public bool forceCommand = false;
        public int intParam, intParam2;
        public TeamRequestType teamRequestType;

        /// <summary>
        /// -1 means no target unit; CommandToUnitCommand looks up the index only when it is zero or
        /// more.
        /// </summary>
        public int targetUnitIdx = -1;
        public List<int> unitIndices = new List<int>();

        public void Serialize(BinaryWriter bw)
        {
            bw.Write((byte)commandType);
            bw.Write(targetUnitIdx);
            bw.Write(targetPoint.x);
            bw.Write(targetPoint.y);
            bw.Write(targetPoint.z);
            bw.Write(inputReleasePoint.x);
            bw.Write(inputReleasePoint.y);
            bw.Write(inputReleasePoint.z);
            bw.Write(direction);

            var size = unitIndices.Count;
            bw.Write(size);
            for (var i = 0; i < size; ++i) {
                bw.Write(unitIndices[i]);
            }
            bw.Write((int)flags);
            bw.Write(forceCommand);
            bw.Write(intParam);
            bw.Write(intParam2);
            bw.Write((int)teamRequestType);
        }

        public void Deserialize(BinaryReader br)
        {
            commandType = (UnitCommandType)br.ReadByte();
            targetUnitIdx = br.ReadInt32();
            targetPoint.x = br.ReadSingle();
            targetPoint.y = br.ReadSingle();
            targetPoint.z = br.ReadSingle();
            inputReleasePoint.x = br.ReadSingle();
            inputReleasePoint.y = br.ReadSingle();
            inputReleasePoint.z = br.ReadSingle();
            direction = br.ReadSingle();

            // The count is checked against the bytes left in the stream before any memory is
            // reserved. With 40 bytes left, any count above 10 throws InvalidDataException instead
            // of growing the list.
            var size = br.ReadInt32();
            var remaining = br.BaseStream.Length - br.BaseStream.Position;
            if (size < 0 || size > remaining / sizeof(int)) {
                throw new InvalidDataException("Invalid unit index count: " + size);
            }
            unitIndices.Capacity = size;
            for (var i = 0; i < size; ++i) {
                // Indices are appended, so a fresh Command is expected; reusing one would keep its
                // old indices.
                unitIndices.Add(br.ReadInt32());
            }
            flags = (CommandFlags)br.ReadInt32();
            forceCommand = br.ReadBoolean();
            intParam = br.ReadInt32();
            intParam2 = br.ReadInt32();
            teamRequestType = (TeamRequestType)br.ReadInt32();
        }
    }

    /// <summary>
    /// When set outside multiplayer, ServerUpdate calls ExecuteReplayCommands instead of running
    /// the local packet, but pending commands are still serialized and cleared.
    /// </summary>
    internal bool isReplayMode = false;

    /// <summary>
    /// Filled by every IssueCommand overload and emptied by SerializeCommands; each access in this
    /// class takes pendingCommandsLock.
    /// </summary>
    readonly List<Command> pendingCommands = new List<Command>();
    UnityEngine.Object pendingCommandsLock = new UnityEngine.Object();

    /// <summary>
    /// Key into each player's receivedPackets; it grows by one per multiplayer update once the
    /// first latency frames have passed.
    /// </summary>
    int nextFrameToExecute = 0;

    //in frames
    int latency = 5;

    /// <summary>
    /// After frame N runs, packets keyed N - 5 or lower are dropped; after running frame 12, keys
    /// up to 7 are removed.
    /// </summary>
    internal const int packetStoreDuration = 5;

    /// <summary>
    /// FIFO of local checksums, one added per multiplayer update and the oldest removed once a
    /// frame runs. After warm-up its head lines up with the frame whose packets are being checked.
    /// </summary>
    List<uint> checkSumList = new List<uint>();

    /// <summary>
    /// Appends the unitIdx of every selected client unit without clearing first, so indices already
    /// in the command are kept and may repeat.
    /// </summary>
    internal void AddSelectedUnitsToCommand(Command cmd)
    {
        foreach (var unit in MonoBehaviourSingleton<GameLogic>.instance.selectedClientUnits)
        {
            cmd.unitIndices.Add(unit.serverUnit.unitIdx);
        }
    }

    /// <summary>
    /// A call with only a command type binds here rather than to the overload with an optional
    /// flags argument, because C# prefers the candidate that needs no default value. Statistics see
    /// CommandFlags.None, and no OnIssueCommandEvent is raised.
    /// </summary>
    internal void IssueCommand(UnitCommandType commandType)
    {
        MonoBehaviourSingleton<StatisticsSystem>.instance.IssueCommand(commandType, CommandFlags.None);
        var cmd = new Command();
        AddSelectedUnitsToCommand(cmd);
        cmd.commandType = commandType;
        cmd.flags = CommandFlags.PlayerCommand;

        if (InGameUI.NeedToPulseControllerWhenCommandIssued(commandType))
        {
            MetaGameSingleton<InGameUI>.instance.PulseControllerCursor();
        }
        lock (pendingCommandsLock) {
            pendingCommands.Add(cmd);
        }
    }

    /// <summary>
    /// Caller flags go to statistics unchanged; PlayerCommand is added only to the queued command.
    /// </summary>
    internal void IssueCommand(UnitCommandType commandType, CommandFlags flags = CommandFlags.None)
    {
        MonoBehaviourSingleton<StatisticsSystem>.instance.IssueCommand(commandType, flags);
        var cmd = new Command();
        AddSelectedUnitsToCommand(cmd);
        cmd.commandType = commandType;
        cmd.flags = flags | CommandFlags.PlayerCommand;

        if (InGameUI.NeedToPulseControllerWhenCommandIssued(commandType))
        {
            MetaGameSingleton<InGameUI>.instance.PulseControllerCursor();
        }
        lock (pendingCommandsLock) {
            pendingCommands.Add(cmd);
        }
    }

    /// <summary>
    /// Like the type-only overload, this raises no issue event and reports CommandFlags.None to
    /// statistics.
    /// </summary>
    internal void IssueCommand(UnitCommandType commandType, int intParam)
    {
        MonoBehaviourSingleton<StatisticsSystem>.instance.IssueCommand(commandType, CommandFlags.None);
        var cmd = new Command();
        AddSelectedUnitsToCommand(cmd);
        cmd.commandType = commandType;
        cmd.intParam = intParam;
        cmd.flags = CommandFlags.PlayerCommand;

        if (InGameUI.NeedToPulseControllerWhenCommandIssued(commandType))
        {
            MetaGameSingleton<InGameUI>.instance.PulseControllerCursor();
        }
        lock (pendingCommandsLock) {
            pendingCommands.Add(cmd);
        }
    }

    internal void IssueCommand(UnitCommandType commandType, int intParam, int intParam2)
    {
        MonoBehaviourSingleton<StatisticsSystem>.instance.IssueCommand(commandType, CommandFlags.None);
        var cmd = new Command();
        AddSelectedUnitsToCommand(cmd);
        cmd.commandType = commandType;
        cmd.intParam = intParam;
        cmd.intParam2 = intParam2;
        cmd.flags = CommandFlags.PlayerCommand;

        if (InGameUI.NeedToPulseControllerWhenCommandIssued(commandType))
        {
            MetaGameSingleton<InGameUI>.instance.PulseControllerCursor();
        }
        lock (pendingCommandsLock) {
            pendingCommands.Add(cmd);
        }
    }


    /// <summary>
    /// OnIssueCommandEvent is raised here, when the order is issued, before it is serialized or
    /// run.
    /// </summary>
    internal void IssueCommand(UnitCommandType commandType, Vector3 targetPoint, CommandFlags flags = CommandFlags.None, bool forceCommand = false)
    {
        MonoBehaviourSingleton<StatisticsSystem>.instance.IssueCommand(commandType, flags);
        var cmd = new Command();
        AddSelectedUnitsToCommand(cmd);
        cmd.commandType = commandType;
        cmd.targetPoint = targetPoint;
        cmd.flags = flags | CommandFlags.PlayerCommand;
        cmd.forceCommand = forceCommand;
        MonoBehaviourSingleton<GameLogic>.instance.AddEvent(new OnIssueCommandEvent(cmd));

        if (InGameUI.NeedToPulseControllerWhenCommandIssued(commandType))
        {
            MetaGameSingleton<InGameUI>.instance.PulseControllerCursor();
        }
        lock (pendingCommandsLock) {
            pendingCommands.Add(cmd);
        }
    }

    internal void IssueCommand(UnitCommandType commandType, Vector3 targetPoint, float direction, CommandFlags flags)
    {
        MonoBehaviourSingleton<StatisticsSystem>.instance.IssueCommand(commandType, flags);
        var cmd = new Command();
        AddSelectedUnitsToCommand(cmd);
        cmd.commandType = commandType;
        cmd.targetPoint = targetPoint;
        cmd.direction = direction;
        cmd.flags = flags | CommandFlags.PlayerCommand;
        MonoBehaviourSingleton<GameLogic>.instance.AddEvent(new OnIssueCommandEvent(cmd));

        if (InGameUI.NeedToPulseControllerWhenCommandIssued(commandType))
        {
            MetaGameSingleton<InGameUI>.instance.PulseControllerCursor();
        }
        lock (pendingCommandsLock) {
            pendingCommands.Add(cmd);
        }
    }

    /// <summary>
    /// External support commands get no selected units and raise no issue event, so they travel
    /// with an empty unit index list.
    /// </summary>
    internal void IssueCommand(UnitCommandType commandType, Vector3 targetPoint, Vector3 inputReleasePoint, int intParam, float direction, CommandFlags flags)
    {
        MonoBehaviourSingleton<StatisticsSystem>.instance.IssueCommand(commandType, flags);
        var cmd = new Command();

        if(UnitCommand.IsExternalSupportCommand(commandType)==false)
        {
            AddSelectedUnitsToCommand(cmd);
        }

        cmd.commandType = commandType;
        cmd.targetPoint = targetPoint;
        cmd.inputReleasePoint = inputReleasePoint;
        cmd.intParam = intParam;
        cmd.direction = direction;
        cmd.flags = flags | CommandFlags.PlayerCommand;

        if (UnitCommand.IsExternalSupportCommand(commandType) == false)
        {
            MonoBehaviourSingleton<GameLogic>.instance.AddEvent(new OnIssueCommandEvent(cmd));
        }

        if (InGameUI.NeedToPulseControllerWhenCommandIssued(commandType))
        {
            MetaGameSingleton<InGameUI>.instance.PulseControllerCursor();
        }
        lock (pendingCommandsLock) {
            pendingCommands.Add(cmd);
        }
    }

    /// <summary>
    /// Unlike the other point-and-direction overload, this one raises no OnIssueCommandEvent.
    /// </summary>
    internal void IssueCommand(UnitCommandType commandType, Vector3 targetPoint, float direction, PlayerId player, CommandFlags flags)
    {
        MonoBehaviourSingleton<StatisticsSystem>.instance.IssueCommand(commandType, flags);
        var cmd = new Command();
        AddSelectedUnitsToCommand(cmd);
        cmd.commandType = commandType;
        cmd.targetPoint = targetPoint;
        cmd.direction = direction;
        cmd.flags = flags | CommandFlags.PlayerCommand;

        if (InGameUI.NeedToPulseControllerWhenCommandIssued(commandType))
        {
            MetaGameSingleton<InGameUI>.instance.PulseControllerCursor();
        }
        lock (pendingCommandsLock) {
            pendingCommands.Add(cmd);
        }
    }

    /// <summary>
    /// targetUnit must be non-null, since its serverUnit index is read straight away.
    /// </summary>
    internal void IssueCommand(UnitCommandType commandType, Unit targetUnit, CommandFlags flags = CommandFlags.None, bool forceCommand = false)
    {
        MonoBehaviourSingleton<StatisticsSystem>.instance.IssueCommand(commandType, flags);
        var cmd = new Command();
        AddSelectedUnitsToCommand(cmd);
        cmd.commandType = commandType;
        cmd.targetUnitIdx = targetUnit.serverUnit.unitIdx;
        cmd.flags = flags | CommandFlags.PlayerCommand;
        cmd.forceCommand = forceCommand;
        MonoBehaviourSingleton<GameLogic>.instance.AddEvent(new OnIssueCommandEvent(cmd));

        if (InGameUI.NeedToPulseControllerWhenCommandIssued(commandType))
        {
            MetaGameSingleton<InGameUI>.instance.PulseControllerCursor();
        }
        lock (pendingCommandsLock) {
            pendingCommands.Add(cmd);
        }
    }

    /// <summary>
    /// The caller's object is changed in place and queued itself, not a copy, so edits made to it
    /// before the next ServerUpdate reach the packet. Selected units are added after any indices it
    /// already holds.
    /// </summary>
    internal void IssueCommand(Command command)
    {
        MonoBehaviourSingleton<StatisticsSystem>.instance.IssueCommand(command.commandType, command.flags);
        AddSelectedUnitsToCommand(command);
        command.flags |= CommandFlags.PlayerCommand;
        MonoBehaviourSingleton<GameLogic>.instance.AddEvent(new OnIssueCommandEvent(command));

        if (InGameUI.NeedToPulseControllerWhenCommandIssued(command.commandType))
        {
            MetaGameSingleton<InGameUI>.instance.PulseControllerCursor();
        }
        lock (pendingCommandsLock) {
            pendingCommands.Add(command);
        }
    }

    /// <summary>
    /// Packet layout: uint checksum, int command count, then each command. Everything happens under
    /// the lock, so a command issued at the same time lands wholly in this packet or the next. An
    /// empty queue still yields an 8-byte packet.
    /// </summary>
    Packet SerializeCommands()
    {
        var packet = new Packet();
        lock (pendingCommandsLock) {
            var memoryStream = new MemoryStream();
            var bw = new BinaryWriter(memoryStream, Encoding.UTF8);
            bw.Write(MonoBehaviourSingleton<GameLogic>.instance.GetCurrentCheckSum());
            var numCommands = pendingCommands.Count;
            bw.Write(numCommands);
            for (var i = 0; i < numCommands; ++i) {
                pendingCommands[i].Serialize(bw);
            }
            // GetBuffer returns the stream's backing array, which can be longer than the data;
            // bufferLength holds the real byte count.
            packet.buffer = memoryStream.GetBuffer();
            packet.bufferLength = (int)memoryStream.Length;
            pendingCommands.Clear();
        }
        return packet;
    }

    /// <summary>
    /// Checks the sender's checksum against the local one first; on a mismatch no command in the
    /// packet runs.
    /// </summary>
    internal void ExecuteReceivedCommands(Packet packet, PlayerId sender)
    {
        var memoryStream = new MemoryStream(packet.buffer);
        var br = new BinaryReader(memoryStream, Encoding.UTF8);

        var checkSum = br.ReadUInt32();
        var checkOwnSum = 0u;
        if (Multiplayer.instance.IsMultiplayerGame)
        {
            // The remote packet was written latency frames earlier, so it is compared with the
            // oldest stored checksum, not the current one. In single player the current checksum
            // is the value SerializeCommands wrote in the same update.
            checkOwnSum = checkSumList[0];
        }
        else
        {
            checkOwnSum = MonoBehaviourSingleton<GameLogic>.instance.GetCurrentCheckSum();
        }

        if (checkSum != checkOwnSum)
        {
            Debug.LogError("Inconsistency in frame " + MonoBehaviourSingleton<GameLogic>.instance.frameCount
                + " remote checksum: " + checkSum.ToString("x8")
                + " local checksum: " + MonoBehaviourSingleton<GameLogic>.instance.GetCurrentCheckSum().ToString("x8"));

            var multiplayer = Multiplayer.instance;

                // Flags the sender; IsEveryPacketReceived and ServerUpdate then skip that player,
                // so its later packets are neither waited for nor run.
                for (int i= 0, cnt= multiplayer.networkHumanPlayers.Count; i<cnt; ++i)
                {
                    if (multiplayer.networkHumanPlayers[i].playerId == sender)
                    {
                        multiplayer.networkHumanPlayers[i].hasInconsistency = true;
                    }
                }

            return;
        }

        var numCommands = br.ReadInt32();
        // Rejects a negative count, or one larger than the bytes left, before the array is
        // allocated.
        if (numCommands < 0 || numCommands > memoryStream.Length - memoryStream.Position)
        {
            throw new InvalidDataException("Invalid command count: " + numCommands);
        }
        var commands = new Command[numCommands];

        for (var i = 0; i < numCommands; ++i) {
            var command = new Command();
            command.Deserialize(br);
            commands[i] = command;
        }
        ExecuteReceivedCommands(commands, sender);
    }
        
    void ExecuteReplayCommands()
    {

    }

    /// <summary>
    /// Rebuilds the executable order from wire data, forcing reverse for back-moves and no reverse
    /// for ram attacks. If a target index is given but not found in unitsByIndex, it returns null
    /// and the caller drops the whole command.
    /// </summary>
    static UnitCommand CommandToUnitCommand(Command cmd)
    {
        var ucmd = new UnitCommand(cmd.commandType);
        ucmd.targetPoint = cmd.targetPoint;
        ucmd.inputReleasePoint = cmd.inputReleasePoint;
        ucmd.direction = cmd.direction;
        ucmd.forceCommand = cmd.forceCommand;
        ucmd.intParam = cmd.intParam;
        ucmd.intParam2 = cmd.intParam2;
        ucmd.flags = cmd.flags;
        if (ucmd.commandType == UnitCommandType.BackMoveToPoint) ucmd.reverseMode = ReverseMode.ForceReverse;
        if (ucmd.commandType == UnitCommandType.AttackUnitWithRAM) ucmd.reverseMode = ReverseMode.ForceNoReverse;
        if (cmd.targetUnitIdx >= 0)
        {
            var gameLogic = MonoBehaviourSingleton<GameLogic>.instance;
            if (!gameLogic.unitsByIndex.TryGetValue(cmd.targetUnitIdx, out ucmd.targetUnit))
            {
                return null;
            }
        }

        return ucmd;
    }

    /// <summary>
    /// Inverse mapping for test commands. Null units are skipped, and a missing target becomes -1;
    /// teamRequestType keeps its default.
    /// </summary>
    static Command UnitCommandToCommand(UnitCommand ucmd, IEnumerable<ServerUnit> units)
    {
        return new Command
        {
            commandType = ucmd.commandType,
            targetUnitIdx = ucmd.targetUnit == null ? -1 : ucmd.targetUnit.unitIdx,
            targetPoint = ucmd.targetPoint,
            inputReleasePoint = ucmd.inputReleasePoint,
            direction = ucmd.direction,
            unitIndices = units.Where(u => u != null).Select(u => u.unitIdx).ToList(),
            flags = ucmd.flags,
            forceCommand = ucmd.forceCommand,
            intParam = ucmd.intParam,
            intParam2 = ucmd.intParam2
        };
    }
        
    /// <summary>
    /// Mission-level commands are consumed here whatever their unit list, and returning true stops
    /// further routing. ChatterEnded is consumed even under autotest, where it is just not
    /// forwarded; SetControllerMode treats an intParam above zero as on.
    /// </summary>
    static bool CheckSpecialHandledCommand(UnitCommand ucmd)
    {
        if (ucmd.commandType == UnitCommandType.DebugMissionSkipObjective)
        {
            MonoBehaviourSingleton<Mission>.instance.SkipObjective();
            return true;
        }

        if (ucmd.commandType == UnitCommandType.SetControllerMode)
        {
            MonoBehaviourSingleton<Mission>.instance.SetControllerMode(ucmd.intParam > 0);
            return true;
        }
        if (ucmd.commandType == UnitCommandType.TutorialEvent)
        {
            MonoBehaviourSingleton<Mission>.instance.TutorialEvent((TutorialType)ucmd.intParam);
            return true;
        }
        if (ucmd.commandType == UnitCommandType.ChatterEnded)
        {
            if (MonoBehaviourSingleton<GameLogic>.instance.autotestEnabled == false)
            {
                MonoBehaviourSingleton<Mission>.instance.ChatterEnded();
            }
            return true;
        }

        return false;
    }

    /// <summary>
    /// Order of routing: decode, mission handlers, then player-level commands to the sender's
    /// player object, or per-unit execution for the rest. players is indexed by the sender id cast
    /// to int.
    /// </summary>
    static void ExecuteReceivedCommands(Command[] receivedCommands, PlayerId sender)
    {
        foreach (var cmd in receivedCommands)
        {
            var ucmd = CommandToUnitCommand(cmd);
            if (ucmd == null)
                continue;

            if (CheckSpecialHandledCommand(ucmd))
            {
                continue;
            }

            if (UnitCommandTypeHelper.IsPlayerCommand(ucmd.commandType))
            {
                MonoBehaviourSingleton<GameLogic>.instance.players[(int)sender].ExecuteReceivedCommand(cmd);
            }
            else
            {
                ExecuteCommand(ucmd, cmd.unitIndices, sender);
            }
        }
    }

    /// <summary>
    /// Runs scripted test orders as if the local player had sent them. The test's own UnitCommand
    /// flags are changed in place. The per-unit path also drops inactive units, while the
    /// player-command path drops only nulls.
    /// </summary>
    internal static void ExecuteTestPlayerCommands(List<MissionTest.TestPlayerCommand> commands)
    {
        var sender = MonoBehaviourSingleton<GameLogic>.instance.localPlayer;
        foreach (var tcmd in commands)
        {
            var ucmd = tcmd.command;
            ucmd.flags |= CommandFlags.PlayerCommand;
            if (tcmd.queued)
                ucmd.flags |= CommandFlags.QueueCommand;

            if (CheckSpecialHandledCommand(ucmd))
            {
                continue;
            }

            if (UnitCommandTypeHelper.IsPlayerCommand(ucmd.commandType))
            {
                MonoBehaviourSingleton<GameLogic>.instance.players[(int)sender].ExecuteReceivedCommand(UnitCommandToCommand(ucmd, tcmd.units));
            }
            else
            {
                var units = tcmd.units.Where(u => u != null && u.isActive).Select(u => u.unitIdx).ToList();
                ExecuteCommand(ucmd, units, sender);
            }
        }
    }

    /// <summary>
    /// Group landing always tries the group queue. Other group movement and action types try it
    /// only with two or more units. If AddGroupMovement returns false, the order falls through to
    /// per-unit execution.
    /// </summary>
    static void ExecuteCommand(UnitCommand ucmd, List<int> unitIndices, PlayerId sender)
    {
        if (ucmd.IsGroupLandingType())
        {
            if (MonoBehaviourSingleton<GameLogic>.instance.groupCommandQueue.AddGroupMovement(unitIndices, ucmd, sender))
                return;
        }
        else if (unitIndices.Count > 1)
        {
            if (ucmd.IsGroupMovementType() || ucmd.IsGroupActionType() || ucmd.IsSelectiveGroupActionType())
            {
                if (MonoBehaviourSingleton<GameLogic>.instance.groupCommandQueue.AddGroupMovement(unitIndices, ucmd, sender))
                    return;
            }
        }

        foreach (var unitIdx in unitIndices)
        {
            ServerUnit su;
            // Indices of units no longer in unitsByIndex are skipped.
            if (!MonoBehaviourSingleton<GameLogic>.instance.unitsByIndex.TryGetValue(unitIdx, out su))
                continue;

            // Buy, confirm and cancel purchase bypass the control check; every other command needs
            // the sender to control the unit.
            if (ucmd.commandType != UnitCommandType.BuyUnit &&
                ucmd.commandType != UnitCommandType.ConfirmBuying &&
                ucmd.commandType != UnitCommandType.CancelBuying &&
                !GameLogic.CanControl(su, sender))
                continue;

            if (ucmd.BreaksGroupMovement())
                MonoBehaviourSingleton<GameLogic>.instance.groupCommandQueue.RemoveUnitFromGroups(su);

            // Each unit gets its own clone, so units never share one mutable UnitCommand.
            var clonedCmd = UnitCommand.Clone(ucmd);
            su.ExecuteCommand(clonedCmd, true);
        }
    }

    /// <summary>
    /// Tells whether frame nextFrameToExecute can run. It returns true when there are no network
    /// players or during the first latency frames, and false as soon as an active, consistent
    /// player lacks that frame's packet.
    /// </summary>
    internal bool IsEveryPacketReceived()
    {
        if (Multiplayer.instance.networkHumanPlayers == null)
            return true;

        if (MonoBehaviourSingleton<GameLogic>.instance.frameCount < latency)
        {
            return true;
        }

        var multiplayer = Multiplayer.instance;

        lock (multiplayer.networkHumanPlayers) {
            foreach (var player in multiplayer.networkHumanPlayers) {
                // run until last frame to update connection status properly
                if (player.connectionState == NetworkHumanPlayer.ConnectionState.Disconnecting &&
                    player.confirmedLastFrame == nextFrameToExecute - 1) {
                    // With nextFrameToExecute at 20, a disconnecting player whose
                    // confirmedLastFrame is 19 becomes Disconnected here and is no longer waited
                    // for.
                    player.connectionState = NetworkHumanPlayer.ConnectionState.Disconnected;
                }
                if (player.connectionState == NetworkHumanPlayer.ConnectionState.Disconnected)
                    continue;

                if (player.hasInconsistency)
                    continue;

                if (!player.receivedPackets.ContainsKey(nextFrameToExecute))
                    return false;
            }
        }

        return true;
    }

    internal void ServerStart()
    {
        // The only setup step: initializing the test general and skills when autotest is on.
        if (MonoBehaviourSingleton<GameLogic>.instance.autotestEnabled)
        {
            MonoBehaviourSingleton<MissionTest>.instance.InitGeneralAndSkills();
        }
    }

    internal void ServerUpdate()
    {
        // Runs every update, so the pending queue is cleared even in replay mode or during
        // multiplayer warm-up.
        var packet = SerializeCommands();

        if (Multiplayer.instance.IsMultiplayerGame) {
            MonoBehaviourSingleton<GameLogic>.instance.AddEvent(new OnSendCommandsEvent(packet, MonoBehaviourSingleton<GameLogic>.instance.frameCount));

            // Added even during warm-up, so the list holds latency checksums before the first
            // frame runs.
            checkSumList.Add(MonoBehaviourSingleton<GameLogic>.instance.GetCurrentCheckSum());

            if (MonoBehaviourSingleton<GameLogic>.instance.frameCount < latency)
            {
                return;
            }

            var multiplayer = Multiplayer.instance;

            lock (multiplayer.networkHumanPlayers) {
                foreach (var player in multiplayer.networkHumanPlayers) {
                    if (player.connectionState == NetworkHumanPlayer.ConnectionState.Disconnected)
                        continue;
                    
                    if (player.hasInconsistency)
                        continue;

                    // The indexer needs this frame's packet to exist, which IsEveryPacketReceived
                    // checks; ServerUpdate relies on that check having passed first.
                    var receivedPacket = player.receivedPackets[nextFrameToExecute];
                    ExecuteReceivedCommands(receivedPacket, player.playerId);

                    var packetsToDelete = player.receivedPackets.Where(x => x.Key <= nextFrameToExecute - packetStoreDuration).Select(x => x.Key).ToArray();
                    foreach (var t in packetsToDelete)
                        player.receivedPackets.Remove(t);
                }
            }

            // Frame counter and checksum FIFO move together, keeping the list head aligned with
            // the next frame to run.
            nextFrameToExecute++;

            checkSumList.RemoveAt(0);
        }
        else
        {
            if (isReplayMode)
            {
                ExecuteReplayCommands();
            }
            else
            {
                ExecuteReceivedCommands(packet, MonoBehaviourSingleton<GameLogic>.instance.localPlayer);
            }
        }
    }
}
